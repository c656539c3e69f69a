#!/usr/bin/env bash
# Starts the SQL Server stand-in (stubs/SqlServer, a TDS server on SQLite) in the background.
# Usage: stubs/SqlServer/start.sh [port (14330)] [data folder (/tmp/bralezo-sql)]
# The database file <folder>/BRALEZO.db is created from db/schema.sql (+ stubs/SqlServer/seed.sql)
# when missing. Log: <folder>/sqlserver.log, process id: <folder>/sqlserver.pid (stop: kill "$(cat ...)").
# Clients using Integrated Security need NTLM_USER_FILE=stubs/SqlServer/ntlm_users.txt (gss-ntlmssp).
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
repo="$(cd "$here/../.." && pwd)"
port="${1:-14330}"
data="$(mkdir -p "${2:-/tmp/bralezo-sql}" && cd "${2:-/tmp/bralezo-sql}" && pwd)"
out="$here/bin/standin"
mkdir -p "$out"
(
  flock 9   # several starts at once build once
  if [ ! -f "$out/SqlServerStandIn.dll" ] || [ -n "$(find "$here" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$out/SqlServerStandIn.dll")" ]; then
    dotnet build "$here/SqlServer.csproj" -c Release -o "$out" -nologo -v q >&2
  fi
) 9> "$out/.build.lock"
if [ -f "$data/sqlserver.pid" ] && kill -0 "$(cat "$data/sqlserver.pid")" 2>/dev/null; then
  kill "$(cat "$data/sqlserver.pid")"; sleep 1   # our own earlier instance on this folder
fi
seed=(); [ -f "$here/seed.sql" ] && seed=(--seed "$here/seed.sql")
: > "$data/sqlserver.log"
nohup dotnet "$out/SqlServerStandIn.dll" --port "$port" --db "$data/BRALEZO.db" --schema "$repo/db/schema.sql" "${seed[@]}" \
  >> "$data/sqlserver.log" 2>&1 &
pid=$!
echo "$pid" > "$data/sqlserver.pid"
for _ in $(seq 1 600); do
  if grep -q '^listening' "$data/sqlserver.log"; then echo "SQL Server stand-in listening on 127.0.0.1:$port (pid $pid, db $data/BRALEZO.db)"; exit 0; fi
  if ! kill -0 "$pid" 2>/dev/null; then cat "$data/sqlserver.log" >&2; echo "SQL Server stand-in failed to start" >&2; exit 1; fi
  sleep 0.2
done
echo "SQL Server stand-in did not report listening within 120 s (log: $data/sqlserver.log)" >&2; exit 1
