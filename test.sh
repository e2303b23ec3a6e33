#!/usr/bin/env bash
# Builds the solution and runs all its tests. Installs and starts what they need when it is missing:
# PostgreSQL (cluster "main" on 5432 with wal_level=logical, cluster "sub" on 5433), Redis on 6379, iso-codes.
set -euo pipefail
cd "$(dirname "$0")"

need=()
ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1 || need+=(postgresql postgresql-contrib)
command -v redis-server >/dev/null || need+=(redis-server)
[ -f /usr/share/iso-codes/json/iso_3166-1.json ] || need+=(iso-codes)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

v=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$v main " || pg_createcluster "$v" main -p 5432 >/dev/null
pg_lsclusters -h | grep -q "^$v sub " || pg_createcluster "$v" sub -p 5433 >/dev/null
pg_conftool "$v" main set wal_level logical
for c in main sub; do
  pg_ctlcluster "$v" "$c" status >/dev/null 2>&1 || pg_ctlcluster "$v" "$c" start
done
[ "$(runuser -u postgres -- psql -p 5432 -Atc 'SHOW wal_level')" = logical ] || pg_ctlcluster "$v" main restart
for p in 5432 5433; do
  runuser -u postgres -- psql -p "$p" -qc "ALTER USER postgres PASSWORD 'postgres'"
done
redis-cli -h 127.0.0.1 ping >/dev/null 2>&1 || redis-server --bind 127.0.0.1 --port 6379 --daemonize yes >/dev/null

dotnet test dalrimex.Core.slnx
