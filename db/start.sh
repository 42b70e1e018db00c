#!/usr/bin/env bash
# Starts Debian's PostgreSQL for the tests and the example: installs it when missing, starts the
# cluster, waits until it answers, sets user postgres's password and creates database odx.
set -euo pipefail
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
if [ -z "$(pg_lsclusters -h)" ]; then
    pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -1)" main
fi
read -r version cluster _ < <(pg_lsclusters -h | head -1)
pg_ctlcluster "$version" "$cluster" start 2>/dev/null || true
for i in $(seq 60); do
    pg_isready -q -h localhost && break
    sleep 1
done
pg_isready -h localhost
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = 'odx'\"" | grep -q 1 \
    || su postgres -c "createdb odx"
