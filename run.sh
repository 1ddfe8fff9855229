#!/usr/bin/env bash
# Builds, then starts the punchout service replacement and the example site (Mono FastCGI behind nginx), all on 127.0.0.1.
#   ./run.sh        runs until stopped (Ctrl-C)
#   ./run.sh test   runs the tests against them, then stops
# Ports: SITE_PORT, FCGI_PORT, API_PORT; the administrator: AdminEmail and AdminPassword in example/Web.config.
set -eu
cd "$(dirname "$0")"
SITE_PORT=${SITE_PORT:-8080} FCGI_PORT=${FCGI_PORT:-9000} API_PORT=${API_PORT:-8090}
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" example/Web.config; }
export SITE_URL=http://127.0.0.1:$SITE_PORT API_URL=http://127.0.0.1:$API_PORT
export ADMIN_EMAIL=$(setting AdminEmail) ADMIN_PASSWORD=$(setting AdminPassword)
dotnet build -nologo -v q Punchout.slnx
run=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 130' INT TERM
mono stubs/PunchoutApi/bin/PunchoutApi.exe "$API_URL/" "$SITE_URL" "$ADMIN_EMAIL" "$ADMIN_PASSWORD" &
fastcgi-mono-server4 --applications=/:"$PWD/example" --socket=tcp:127.0.0.1:$FCGI_PORT > "$run/fastcgi.log" 2>&1 &
cat > "$run/nginx.conf" <<CONF
daemon off; pid $run/nginx.pid; error_log $run/error.log;
events {}
http {
  access_log off; client_body_temp_path $run; fastcgi_temp_path $run;
  server {
    listen 127.0.0.1:$SITE_PORT; root $PWD/example;
    location / {
      fastcgi_pass 127.0.0.1:$FCGI_PORT; include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name; fastcgi_param PATH_INFO "";
    }
  }
}
CONF
nginx -e "$run/error.log" -p "$run" -c "$run/nginx.conf" &
for i in $(seq 120); do curl -sf "$SITE_URL/punchout/health" > /dev/null && break; sleep 1; done
curl -sf "$SITE_URL/punchout/health" > /dev/null || { cat "$run/fastcgi.log"; exit 1; }
echo "Site: $SITE_URL  (punchout service replacement: $API_URL)"
if [ "${1:-}" = test ]; then dotnet test tests --no-build; else wait; fi
