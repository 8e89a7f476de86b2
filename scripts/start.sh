#!/usr/bin/env bash
# Starts the site on http://127.0.0.1:8090/ : PostgreSQL up, database orm with db/schema.sql,
# site built, fastcgi-mono-server4 and nginx on loopback (and the sign-in stand-ins on :8091, the
# directory stand-in on :10389).
# With --fresh the database is made anew and loaded with tests/data/seed.sql.
set -euo pipefail
cd "$(dirname "$0")/.."
ROOT=$(pwd)
mkdir -p .run

pg_ctlcluster 15 main start 2>/dev/null || true
psql_admin() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtA $*"; }
if [ "$(psql_admin "-c \"SELECT 1 FROM pg_roles WHERE rolname = 'orm'\"")" != "1" ]; then
    psql_admin "-c \"CREATE ROLE orm\""
fi
psql_admin "-c \"ALTER ROLE orm LOGIN CREATEROLE CREATEDB PASSWORD 'orm'\""
if [ "${1:-}" = "--fresh" ]; then
    psql_admin "-c \"DROP DATABASE IF EXISTS orm WITH (FORCE)\""
fi
if [ "$(psql_admin "-c \"SELECT 1 FROM pg_database WHERE datname = 'orm'\"")" != "1" ]; then
    psql_admin "-c \"CREATE DATABASE orm OWNER orm\""
    PGPASSWORD=orm psql -h 127.0.0.1 -U orm -d orm -v ON_ERROR_STOP=1 -q -f db/schema.sql
    if [ "${1:-}" = "--fresh" ]; then
        PGPASSWORD=orm psql -h 127.0.0.1 -U orm -d orm -v ON_ERROR_STOP=1 -q -f tests/data/seed.sql
    fi
fi

dotnet build src/ORMWeb.csproj -nologo -v quiet
dotnet build stubs/LdapDirectory/LdapDirectory.csproj -nologo -v quiet

bash scripts/stop.sh
setsid fastcgi-mono-server4 /applications=/:"$ROOT/src/" /socket=tcp:127.0.0.1:9090 \
    > .run/fastcgi-site.log 2>&1 < /dev/null & echo $! > .run/fastcgi-site.pid
setsid fastcgi-mono-server4 /applications=/:"$ROOT/stubs/AuthServices/" /socket=tcp:127.0.0.1:9091 \
    > .run/fastcgi-stubs.log 2>&1 < /dev/null & echo $! > .run/fastcgi-stubs.pid
setsid mono stubs/LdapDirectory/bin/LdapDirectory.exe \
    > .run/directory.log 2>&1 < /dev/null & echo $! > .run/directory.pid
setsid nginx -p "$ROOT/" -c conf/nginx.conf > .run/nginx.log 2>&1 < /dev/null & echo $! > .run/nginx.pid.start

for i in $(seq 1 60); do
    if curl -s -o /dev/null http://127.0.0.1:8090/default.aspx; then
        echo "ORM Web: http://127.0.0.1:8090/default.aspx"
        exit 0
    fi
    sleep 1
done
echo "the site did not answer; see .run/*.log" >&2
exit 1
