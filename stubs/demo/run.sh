#!/usr/bin/env bash
# Runs the connector on the stand-ins: builds, seeds a warehouse from seed.sql in a fresh folder,
# starts the storage stand-in on 127.0.0.1:4443 (the demo key's token_uri) with the bucket
# cache_data_bucket, then pipes requests.txt into the connector as the host would, or with the
# argument "debug" runs Program.cs's debug harness in a folder that holds the demo key under the
# name Program.cs reads.
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/../.." && pwd)
work=$(mktemp -d)
dotnet build "$root/BigQueryConnector.slnx" -nologo -v q >/dev/null
sqlite3 "$work/warehouse.db" < "$here/seed.sql"
mkdir -p "$work/storage/cache_data_bucket"
export BIGQUERY_WAREHOUSE="$work/warehouse.db" STORAGE_EMULATOR_HOST=127.0.0.1:4443
mono "$root/stubs/StorageServer/bin/Debug/net48/StorageServer.exe" 4443 "$work/storage" >&2 &
server=$!
trap 'kill $server; rm -rf "$work"' EXIT
until (echo > /dev/tcp/127.0.0.1/4443) 2>/dev/null; do sleep 0.2; done
cd "$work"
exe="$root/src/bin/Debug/net48/BigQueryConnector.exe"
if [ "$1" = debug ]; then
    cp "$here/demo-project-credentials.json" 'C:\Users\developer\Source\BigQueryConnector\BigQueryConnector\demo-project-credentials.json'
    mono "$exe"
else
    mono "$exe" parent app < "$here/requests.txt"
fi
