#!/bin/sh
# Stand-in: signs a TV Box Guard rules database with rules-private.pem the way IocScanner.VerifyDatabase checks it.
# Usage: sign-rules.sh REVISION < rules.tsv > current.tzg
# Output: the Base64 RSA/SHA-256 (PKCS#1 v1.5) signature of the payload, a newline, then the payload:
# the 10-digit revision, a newline and the rules TSV (kind, value, category, description).
set -e
payload=$(mktemp)
trap 'rm -f "$payload"' EXIT
{ echo "$1"; cat; } > "$payload"
openssl dgst -sha256 -sign "$(dirname "$0")/rules-private.pem" "$payload" | base64 -w0
echo
cat "$payload"
