#!/usr/bin/env bash
# Starts the built admin-service stand-in in the background and waits until it answers.
set -euo pipefail
cd "$(dirname "$0")/../stubs/AdminService/bin/Debug/net10.0"
nohup dotnet AdminService.dll >/tmp/admin-service.log 2>&1 &
echo $! >/tmp/admin-service.pid
for i in $(seq 60); do (echo >/dev/tcp/127.0.0.1/5080) 2>/dev/null && exit 0; sleep 1; done
echo "admin-service stand-in did not start" >&2; cat /tmp/admin-service.log >&2; exit 1
