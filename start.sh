#!/usr/bin/env bash
# Installs what is missing, builds src/ and starts FipService at http://127.0.0.1:8090/Service1.svc/GetData:
# PostgreSQL with both schemas, fastcgi-mono-server4 hosting src/ and nginx in front of it.
set -e
cd "$(dirname "$0")"
packages="mono-devel mono-fastcgi-server4 nginx-light"
dpkg -s $packages > /dev/null 2>&1 || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $packages; }
dotnet build src

pg_ctlcluster 15 main start 2> /dev/null || pg_ctlcluster 15 main status > /dev/null
runuser -u postgres -- psql -q -c "DO \$\$ BEGIN CREATE ROLE fip LOGIN PASSWORD 'fip'; EXCEPTION WHEN duplicate_object THEN NULL; END \$\$"
runuser -u postgres -- psql -tAc "SELECT 1 FROM pg_database WHERE datname = 'fip'" | grep -q 1 || runuser -u postgres -- createdb -O fip fip
psql -q postgresql://fip:fip@127.0.0.1/fip -f src/log.sql -f stubs/views.sql

pkill -f fastcgi-mono-server4 || true
while pgrep -f fastcgi-mono-server4 > /dev/null; do sleep 1; done
nginx -p "$PWD/" -c stubs/nginx.conf -s stop 2> /dev/null || true
setsid nohup fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 > /tmp/fip-fastcgi.log 2>&1 &
nginx -p "$PWD/" -c stubs/nginx.conf
for i in $(seq 60); do
    curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8090/Service1.svc/GetData | grep -qv 502 && exit 0
    sleep 1
done
echo "FipService did not start: see /tmp/fip-fastcgi.log" >&2
exit 1
