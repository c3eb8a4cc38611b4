#!/bin/sh
# Stand-in for the CDN (downloads.example and updates.example): Debian's nginx serves the folder
# given as $1 at both names on 127.0.0.1:443, with autoindex listings and ETags, over HTTPS with
# a self-signed certificate that Mono is told to trust. Run it again to serve another folder.
set -e
root=$(realpath "$1")
state=/tmp/valberio-cdn-stub
mkdir -p "$root" "$state"
grep -q "downloads.example" /etc/hosts || echo "127.0.0.1 downloads.example updates.example" >> /etc/hosts
if [ ! -f "$state/cdn.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=downloads.example \
    -addext "subjectAltName=DNS:downloads.example,DNS:updates.example" \
    -keyout "$state/cdn.key" -out "$state/cdn.crt" 2>/dev/null
fi
cert-sync --quiet --user "$state/cdn.crt"
cat > "$state/nginx.conf" <<CONF
pid $state/nginx.pid;
error_log $state/error.log;
events {}
http {
  access_log off;
  server {
    listen 127.0.0.1:443 ssl;
    server_name downloads.example updates.example;
    ssl_certificate $state/cdn.crt;
    ssl_certificate_key $state/cdn.key;
    root $root;
    autoindex on;
  }
}
CONF
if [ -f "$state/nginx.pid" ] && kill -0 "$(cat "$state/nginx.pid")" 2>/dev/null; then
  nginx -c "$state/nginx.conf" -s reload
else
  nginx -c "$state/nginx.conf"
fi
