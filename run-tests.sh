#!/usr/bin/env bash
# Builds everything, starts PostgreSQL, Redis and the admin-service stand-in, and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
scripts/start-services.sh
dotnet build Security.sln
scripts/start-admin-service.sh
trap 'kill "$(cat /tmp/admin-service.pid)" 2>/dev/null || true' EXIT
dotnet test --no-build tests/Security.Tests/Security.Tests.csproj
