#!/usr/bin/env bash
# Builds the web part, deploys it into the example site and serves the site:
#   ./run.sh [port] [site dir]     (port 8080 and example/ unless given; FastCGI listens on port + 1)
# fastcgi-mono-server4 runs the site behind nginx on 127.0.0.1. Ctrl-C stops both.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="${1:-8080}"
site="$(cd "${2:-$here/example}" && pwd)"
fcgi=$((port + 1))

dotnet build "$here/src/EldeRex.csproj" -c Release -nologo -v q -o "$site/bin"
mkdir -p "$site/Images" "$site/_layouts/15"
cp -r "$here/src/EldeRex/Images/EldeRex" "$site/Images/"
# The part's details page, at SharePoint 2010's and 2013's layouts paths, and the stand-in for SharePoint's dialog script.
cp -r "$here/src/EldeRex/Layouts/EldeRex" "$site/_layouts/"
cp -r "$here/src/EldeRex/Layouts/EldeRex" "$site/_layouts/15/"
cp "$here/stubs/SharePoint/sp.ui.dialog.js" "$site/_layouts/"
# On SharePoint, the part finds its template files and licence file beside the _layouts folder. Mono maps
# "~\_layouts" to "<site>/\_layouts", so the part opens "<site>/\Images\EldeRex\X.txt" and
# "<site>/\Features\EldeRex\License.txt": on Linux, one file name each. Link those names to the site's files.
for f in "$site"/Images/EldeRex/* "$site"/Features/EldeRex/*; do
    [ -e "$f" ] || continue
    rel="${f#"$site"/}"
    ln -sfn "$rel" "$site/\\${rel//\//\\}"
done

run="$(mktemp -d)"
cat > "$run/nginx.conf" <<CONF
daemon off;
master_process off;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
    include /etc/nginx/mime.types;
    access_log off;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    proxy_temp_path $run/proxy;
    uwsgi_temp_path $run/uwsgi;
    scgi_temp_path $run/scgi;
    server {
        listen 127.0.0.1:$port;
        root $site;
        location /_layouts/images/ { alias $site/Images/; }
        location /_layouts/15/images/ { alias $site/Images/; }
        location / {
            fastcgi_pass 127.0.0.1:$fcgi;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF

pids=()
stop() {
    trap - INT TERM EXIT
    kill "${pids[@]}" 2>/dev/null || true
    wait 2>/dev/null || true
    rm -rf "$run"
}
trap stop INT TERM EXIT

fastcgi-mono-server4 /applications=/:"$site"/ /socket=tcp:127.0.0.1:$fcgi &
pids+=($!)
nginx -c "$run/nginx.conf" &
pids+=($!)
echo "Serving http://127.0.0.1:$port/Default.aspx"
wait -n
