#!/usr/bin/env bash
# Starts the Web API on http://localhost:${PORT:-5080} with the HQR database (scripts/hqr-db.sh) and the
# sign-in stand-in (stubs/kerberos/kdc.sh, realm IPOS.TEST, user ipos, password ipos). A user then signs
# in and calls it from another shell:
#   . .run/kdc/env && echo ipos | kinit ipos
#   curl --negotiate -u : http://localhost:5080/api/Stores
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
scripts/hqr-db.sh start
stubs/kerberos/kdc.sh start >/dev/null
. .run/kdc/env
export ConnectionStrings__HQR=$(scripts/hqr-db.sh connstr)
cd 001_IposCoreWebApi
exec dotnet run -- --urls "http://localhost:${PORT:-5080}"
