#!/usr/bin/env bash
# Serves a feed folder over HTTPS on loopback, as a stand-in for an update mirror:
#   serve-feed.sh FEEDDIR [PORT]     (then https://localhost:PORT/, 8443 by default)
# On first use it makes a local CA and a localhost certificate under ~/.dalnolia-feed-ca and
# trusts the CA for Mono with cert-sync --user (Mono refuses a self-signed leaf); the CA's name is
# unique, as cert-sync keeps one certificate per name.
set -e
feed=$(realpath "$1") port=${2:-8443} ca="$HOME/.dalnolia-feed-ca"
if [ ! -f "$ca/leaf.pem" ]; then
  mkdir -p "$ca" && cd "$ca"
  openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 365 -subj "/CN=Dalnolia local feed CA $(date +%s)" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -keyout leaf.key -out leaf.csr -subj "/CN=localhost" 2>/dev/null
  printf 'subjectAltName=DNS:localhost,DNS:127.0.0.1\n' > san.ext
  openssl x509 -req -in leaf.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out leaf.pem -days 365 -extfile san.ext 2>/dev/null
  cert-sync --user ca.pem
fi
cd "$feed"
exec openssl s_server -quiet -WWW -accept "$port" -cert "$ca/leaf.pem" -key "$ca/leaf.key"
