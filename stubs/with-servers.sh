#!/bin/sh
# Stand-in: runs CMD against the vendor-server stand-in (stubs/server) in a network and mount namespace of its own,
# where reports.example, rules.example and licensing.example are 127.0.0.1 and a certificate made for the run is
# trusted by Mono; the host is left unchanged. Usage: stubs/with-servers.sh CMD...
# Reports are kept in $LANBERA_REPORTS when it is set, else in a folder removed after the run.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
exe=$root/stubs/server/bin/Debug/net48/lanbera-servers.exe
if [ -z "${LANBERA_SERVERS_NS:-}" ]; then
    [ "$exe" -nt "$root/stubs/server/Server.cs" ] || dotnet build "$root/stubs/server/Server.csproj" -nologo -v q >&2
    LANBERA_SERVERS_NS=1 exec unshare -m -n sh "$0" "$@"
fi
ip link set lo up
tmp=$(mktemp -d)
mount -t tmpfs tmpfs "$tmp"
pid=
trap 'set +e; [ -z "$pid" ] || kill $pid; wait; sed "s/^/server: /" "$tmp/server.log" >&2; umount "$tmp"; rmdir "$tmp"' EXIT

openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=reports.example \
    -addext "subjectAltName=DNS:reports.example,DNS:rules.example,DNS:licensing.example" \
    -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
openssl pkcs12 -export -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 \
    -inkey "$tmp/key.pem" -in "$tmp/cert.pem" -out "$tmp/server.pfx"
mount -t tmpfs tmpfs /usr/share/.mono
cert-sync --quiet "$tmp/cert.pem" >/dev/null
{ cat /etc/hosts; echo "127.0.0.1 reports.example rules.example licensing.example"; } > "$tmp/hosts"
mount --bind "$tmp/hosts" /etc/hosts
# The embedded rules, signed with the stubs key under a revision newer than the embedded 2026110401.
sh "$root/stubs/guard/sign-rules.sh" 2026121001 < "$root/src/Resources/rules.tsv" > "$tmp/current.tzg"

export LANBERA_REPORTS="${LANBERA_REPORTS:-$tmp/reports}"
mkdir -p "$LANBERA_REPORTS"
mono "$exe" "$tmp/server.pfx" "$LANBERA_REPORTS" "$tmp/current.tzg" > "$tmp/server.log" 2>&1 &
pid=$!
for i in $(seq 50); do grep -q listening "$tmp/server.log" && break; kill -0 $pid; sleep 0.2; done
"$@"
