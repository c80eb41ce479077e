#!/usr/bin/env bash
# Starts what the service and its tests need on this machine: a fresh PostgreSQL cluster on
# 127.0.0.1:55432 with db/schema.sql loaded, and the stand-in server (stubs/StandInServer) on
# 127.0.0.1:55080. Safe to run again: both are stopped and started anew.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run="$root/.run"
pgdata=/tmp/shiftreport-pgdata
pgport=55432
webport=55080
mkdir -p "$run"

if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
pgbin=$(dirname "$(ls /usr/lib/postgresql/*/bin/initdb | sort -V | tail -n 1)")
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

# PostgreSQL: a fresh cluster every run.
if [ -f "$pgdata/postmaster.pid" ]; then
  as_postgres "$pgbin/pg_ctl" -D "$pgdata" -m fast -w stop || true
fi
rm -rf "$pgdata"
mkdir -p "$pgdata"
[ "$(id -u)" = 0 ] && chown postgres "$pgdata"
as_postgres "$pgbin/initdb" -D "$pgdata" -U postgres --auth=trust >"$run/initdb.log"
as_postgres "$pgbin/pg_ctl" -D "$pgdata" -l "$pgdata/server.log" -w \
  -o "-c listen_addresses=127.0.0.1 -c port=$pgport -k /tmp" start
psql="$pgbin/psql -h 127.0.0.1 -p $pgport -U postgres -v ON_ERROR_STOP=1 -q"
$psql -d postgres -c "CREATE DATABASE shiftreport"
$psql -d shiftreport -f "$root/db/schema.sql"

# Stand-in server: the MES web app's PDF endpoint and the mail relay.
if [ -f "$run/standin.pid" ]; then
  kill "$(cat "$run/standin.pid")" 2>/dev/null || true
  rm -f "$run/standin.pid"
fi
dotnet build "$root/stubs/StandInServer" -c Release -o "$run/standin" -v q -nologo >"$run/standin-build.log" \
  || { cat "$run/standin-build.log"; exit 1; }
setsid nohup dotnet "$run/standin/StandInServer.dll" --urls "http://127.0.0.1:$webport" \
  --RelayApiKey=local-relay-key --Outbox="$run/outbox" >"$run/standin.log" 2>&1 </dev/null &
echo $! >"$run/standin.pid"
for _ in $(seq 1 60); do
  if curl -s -o /dev/null -X POST "http://127.0.0.1:$webport/api/shift-reports/pdf/0"; then
    echo "PostgreSQL on 127.0.0.1:$pgport, stand-in server on 127.0.0.1:$webport"
    exit 0
  fi
  sleep 1
done
cat "$run/standin.log"
exit 1
