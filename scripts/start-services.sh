#!/usr/bin/env bash
# Installs what this machine lacks, starts PostgreSQL and Redis on 127.0.0.1 and loads a fresh
# "security" database: the library's schema, the admin-service stand-in's schema and the example's tables and data.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v redis-server >/dev/null || ! command -v pg_ctlcluster >/dev/null; then
  apt-get update -qq && apt-get install -y -qq redis-server postgresql >/dev/null
fi
# A server killed without shutting down leaves lock files; its pid may since belong to another process.
for f in /var/run/postgresql/.s.PGSQL.*.lock /var/lib/postgresql/*/main/postmaster.pid; do
  if [ -f "$f" ] && [ "$(cat "/proc/$(head -1 "$f")/comm" 2>/dev/null)" != postgres ]; then rm -f "$f"; fi
done
pg_ctlcluster "$(pg_lsclusters -h | awk 'NR==1{print $1}')" main start >/dev/null 2>&1 || true
redis-cli ping >/dev/null 2>&1 || redis-server --daemonize yes --bind 127.0.0.1 --dir /tmp --save '' >/dev/null
for i in $(seq 30); do su postgres -c "pg_isready -q" && break; sleep 1; done
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""
su postgres -c "dropdb --if-exists --force security && createdb security"
cat src/Sql/schema.sql stubs/AdminService/schema.sql example/example.sql | su postgres -c "psql -q -v ON_ERROR_STOP=1 -d security"
redis-cli flushall >/dev/null
