#!/bin/bash
# Serves the Status Web site (this folder, built into its bin/) on ADDRESS:PORT until stopped.
# Debian's xsp4 (4.2) does not start under Debian's Mono 6.8 (it needs Mono.Security TLS types
# that Mono 6 removed), so Debian's fastcgi-mono-server4 runs the application behind nginx.
# jQuery is Debian's libjs-jquery. The configuration is read from StatusWebConfiguration.json in
# StatusWebConfig's folder: $PUBLIC/BravaDor/StatusWeb<major version>/ ($PUBLIC unset: /usr/share).
# Usage: bash StatusWeb/serve.sh [address] [port]
SITE=$(cd "$(dirname "$0")" && pwd)
ADDR=${1:-127.0.0.1}
PORT=${2:-8080}
RUN=$(mktemp -d)
cat > "$RUN/nginx.conf" <<EOF
daemon off;
user root;
pid $RUN/nginx.pid;
error_log stderr;
events {}
http {
  access_log off;
  client_body_temp_path $RUN; fastcgi_temp_path $RUN; proxy_temp_path $RUN; uwsgi_temp_path $RUN; scgi_temp_path $RUN;
  server {
    listen $ADDR:$PORT;
    location /Scripts/ { alias /usr/share/javascript/jquery/; }
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME $SITE\$fastcgi_script_name;
      fastcgi_pass unix:$RUN/fcgi.sock;
    }
  }
}
EOF
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$SITE" /socket=unix:"$RUN/fcgi.sock" &
FCGI_PID=$!
nginx -e stderr -c "$RUN/nginx.conf" &
NGINX_PID=$!
trap 'kill $NGINX_PID $FCGI_PID 2>/dev/null; wait; rm -rf "$RUN"' EXIT INT TERM
wait $NGINX_PID
