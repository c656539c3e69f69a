#!/usr/bin/env bash
# Builds the site, the stand-ins and the tests, then runs the tests (they start the SQL Server stand-in themselves).
set -eu
cd "$(dirname "$0")/.."
export NTLM_USER_FILE="$PWD/stubs/SqlServer/ntlm_users.txt"
dotnet test tests/BraleZo.Siteweb.Tests --logger "console;verbosity=normal" "$@"
