#!/usr/bin/env bash
# Starts the program on loopback and prints its URL: builds it if needed, then starts the metadata
# server stand-in (stubs/MetaServer), Mono's ASP.NET FastCGI host and nginx in front of it.
# "bash start.sh stop" stops what it started.
set -e
cd "$(dirname "$0")"
top=$PWD
run=$top/.run
mkdir -p "$run"
for pid in "$run"/*.pid; do
    [ -f "$pid" ] && { kill "$(cat "$pid")" 2>/dev/null || true; rm -f "$pid"; }
done
[ "$1" = stop ] && exit 0

if [ ! -f src/bin/jsViewdemo.dll ] || [ ! -f stubs/MetaServer/bin/MetaServer.exe ]; then
    dotnet build src/jsViewdemo.csproj -nologo -v q >&2
    dotnet build stubs/MetaServer/MetaServer.csproj -nologo -v q >&2
fi
# The metadata stand-in's address and app pair are the ones Web.config's UpgradeUrl, UpgradeAppId and UpgradeAppSecret name.
mono stubs/MetaServer/bin/MetaServer.exe http://127.0.0.1:8091/ jsview-upgrade local-upgrade-secret stubs/MetaServer/meta.json > "$run/meta.log" 2>&1 &
echo $! > "$run/meta.pid"
# MONO_IOMAP=all: the code builds paths with backslashes.
(cd src && MONO_IOMAP=all exec fastcgi-mono-server4 /applications=/:"$top/src/" /socket=tcp:127.0.0.1:9081 > "$run/fastcgi.log" 2>&1) &
echo $! > "$run/fastcgi.pid"
cat > "$run/nginx.conf" <<CONF
pid $run/nginx.pid;
error_log $run/nginx.log;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:8090;
        root $top/src;
        client_max_body_size 4m;
        location / {
            fastcgi_pass 127.0.0.1:9081;
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
        }
    }
}
CONF
nginx -c "$run/nginx.conf" -p "$run"
for i in $(seq 120); do
    curl -sf -o /dev/null http://127.0.0.1:8090/json.aspx && break
    sleep 1
done
echo "http://127.0.0.1:8090/"
