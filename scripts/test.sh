#!/usr/bin/env bash
# Builds everything and runs all tests, starting what they need: a private HQR database
# (scripts/hqr-db.sh, folder .run/testdb, port 3317) loaded fresh from IposCoreXPO/hqr.sql, the
# Salesforce stand-in (port 5393) and the SQS stand-in (port 5394), whose queues pegaso-send and
# pegaso-result the Web API's lens orders use. Arguments go to dotnet test.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
export HQR_DB_DIR=$root/.run/testdb HQR_DB_PORT=${HQR_TEST_DB_PORT:-3317}
export SF_PORT=${SF_PORT:-5393} SQS_PORT=${SQS_PORT:-5394}
export ConnectionStrings__selSendJobURL=http://127.0.0.1:$SQS_PORT/000000000000/pegaso-send.fifo
export ConnectionStrings__selReadJobResultURL=http://127.0.0.1:$SQS_PORT/000000000000/pegaso-result.fifo
pids=()
trap 'kill ${pids[@]+"${pids[@]}"} 2>/dev/null; scripts/hqr-db.sh stop' EXIT
scripts/hqr-db.sh reset >/dev/null
export ConnectionStrings__HQR=$(scripts/hqr-db.sh connstr)
dotnet build IposCore.slnx -nologo -v q
mkdir -p .run/salesforce && rm -f .run/salesforce/test-records.json
dotnet stubs/SalesforceStandIn/bin/Debug/net10.0/SalesforceStandIn.dll --urls "http://127.0.0.1:$SF_PORT" \
  --ClientId=ipos-client --ClientSecret=ipos-secret --Username=ipos@mirodor.test --Password=secretTOKEN123 \
  --RecordsFile="$root/.run/salesforce/test-records.json" >.run/salesforce/test.log 2>&1 & pids+=($!)
dotnet stubs/SqsStandIn/bin/Debug/net10.0/SqsStandIn.dll --urls "http://127.0.0.1:$SQS_PORT" >.run/sqs-test.log 2>&1 & pids+=($!)
for port in $SF_PORT $SQS_PORT; do
  for _ in $(seq 100); do curl -s -o /dev/null "http://127.0.0.1:$port/" && break; sleep 0.2; done
done
dotnet test tests/IposCore.Tests.csproj --no-build -nologo "$@"
