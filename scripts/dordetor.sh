#!/usr/bin/env bash
# Runs one DordeTor operation against the HQR database (scripts/hqr-db.sh), with the settings of
# 002_DordeTor/appsettings.json: scripts/dordetor.sh <PARTNER> <OPERATION> [objectId]
# MIRODOR runs against the Salesforce stand-in (stubs/SalesforceStandIn), started here for the run.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
scripts/hqr-db.sh start
export ConnectionStrings__HQR=$(scripts/hqr-db.sh connstr)
dotnet build 002_DordeTor/DordeTor.csproj -v q -nologo >/dev/null
if [ "${1:-}" = MIRODOR ]; then
  sfport=${SF_PORT:-5391}
  export ConnectionStrings__mirodorOauthRoot2URL=http://127.0.0.1:$sfport/services/oauth2
  export ConnectionStrings__mirodorServiceRootURL=http://127.0.0.1:$sfport/services/data/v52.0
  dotnet build stubs/SalesforceStandIn -v q -nologo >/dev/null
  mkdir -p .run/salesforce
  dotnet stubs/SalesforceStandIn/bin/Debug/net10.0/SalesforceStandIn.dll --urls http://127.0.0.1:$sfport \
    --ClientId=ipos-client --ClientSecret=ipos-secret --Username=ipos@mirodor.test --Password=secretTOKEN123 \
    --RecordsFile="$root/.run/salesforce/records.json" >.run/salesforce/standin.log 2>&1 &
  sf=$!; trap "kill $sf" EXIT
  for _ in $(seq 50); do curl -s -o /dev/null http://127.0.0.1:$sfport/ && break; sleep 0.2; done
fi
cd 002_DordeTor
dotnet bin/Debug/net10.0/DordeTor.dll "$@"
