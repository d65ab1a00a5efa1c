#!/usr/bin/env bash
# Sets up the STAND-IN of stubs/portal.py: a local CA and a certificate for the three host names,
# made here at run time and never committed, the CA trusted by this machine (Debian's mono
# keystore hook takes it into Mono's store), and /etc/hosts pointing the names at this machine.
set -euo pipefail
home=${STUB_HOME:-/var/lib/ralnenex-stub}
hosts="portal.example yun.example d.pcs.baidu.com"
mkdir -p "$home"
if [ ! -s "$home/server.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=RalneNex stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$home/ca.key" -out "$home/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=portal.example" -keyout "$home/server.key" -out "$home/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' \
    "$(printf 'DNS:%s,' $hosts | sed 's/,$//')" > "$home/server.ext"
  openssl x509 -req -days 365 -in "$home/server.csr" -CA "$home/ca.pem" -CAkey "$home/ca.key" -CAcreateserial \
    -extfile "$home/server.ext" -out "$home/server.pem" 2>/dev/null
fi
if ! cmp -s "$home/ca.pem" /usr/local/share/ca-certificates/ralnenex-stand-in.crt; then
  cp "$home/ca.pem" /usr/local/share/ca-certificates/ralnenex-stand-in.crt
  update-ca-certificates >/dev/null
fi
for host in $hosts; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
