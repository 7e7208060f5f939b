#!/bin/bash
# Builds and starts the site on 127.0.0.1:$PORT (default 8080): fastcgi-mono-server4 behind nginx.
# Stop it with: kill $(cat /tmp/ecosticker/*.pid)
set -e
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FASTCGI=${FASTCGI:-9000}
bash stubs/printer.sh
dotnet build src -v q -nologo
mkdir -p /tmp/ecosticker
sed "s#@ROOT@#$PWD/src#; s#@PORT@#$PORT#; s#@FASTCGI@#$FASTCGI#" nginx.conf > /tmp/ecosticker/nginx.conf
nohup fastcgi-mono-server4 /applications=/:$PWD/src /socket=tcp:127.0.0.1:$FASTCGI > /tmp/ecosticker/fastcgi.log 2>&1 &
echo $! > /tmp/ecosticker/fastcgi.pid
nginx -c /tmp/ecosticker/nginx.conf
# Waits until the site answers; this first call also makes the database file when it is missing.
for i in $(seq 120); do
    curl -sf -m 120 -o /dev/null -H 'Content-Type: application/json' -d '{"obj":{}}' "http://127.0.0.1:$PORT/api/Query/getPrinter" && break
    sleep 1
done
echo "eCoSticker: http://127.0.0.1:$PORT/"
