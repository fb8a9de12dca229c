# Starts MoaNoteService under mono-service with the stand-in backend of stubs/backend.
# Writes a config with absolute paths, then runs the service in the foreground.
root=$(cd "$(dirname "$0")/.." && pwd)
data=$(mktemp -d /tmp/moanote.XXXXXX)
cat > "$data/config.json" <<JSON
{"dataRoot": "$data", "backend": "$root/stubs/backend", "envFile": "$root/stubs/backend/.env", "node": "node", "port": ${PORT:-8080}}
JSON
echo "Log: $data/Logs/service.log"
echo "Lock file: $data/service.lock (stop with: kill \$(cat $data/service.lock))"
exec mono-service --no-daemon -l:"$data/service.lock" "$root/src/bin/Debug/net48/MoaNoteService.exe" "$data/config.json"
