#!/usr/bin/env bash
# Builds everything and runs all tests, starting what they need: a private HQR database
# (scripts/hqr-db.sh, folder .run/testdb, port 3317) loaded fresh from IposCoreXPO/hqr.sql.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
export HQR_DB_DIR=$root/.run/testdb HQR_DB_PORT=${HQR_TEST_DB_PORT:-3317}
trap 'scripts/hqr-db.sh stop' EXIT
scripts/hqr-db.sh reset >/dev/null
export ConnectionStrings__HQR=$(scripts/hqr-db.sh connstr)
dotnet build IposCore.slnx -nologo -v q
dotnet test tests/IposCore.Tests.csproj --no-build -nologo "$@"
