#!/usr/bin/env bash
# Starts the stand-in IMAP server (Debian's dovecot, config in stubs/dovecot.conf) on 127.0.0.1:993
# with one account, user "importer" and password "importer-secret". Does nothing when it already runs.
set -euo pipefail
conf="$(cd "$(dirname "$0")" && pwd)/dovecot.conf"
state=/tmp/mail-importer-imap

if [ -f "$state/run/master.pid" ] && kill -0 "$(cat "$state/run/master.pid")" 2>/dev/null; then
    exit 0
fi

mkdir -p "$state/home"
chown nobody:nogroup "$state/home"
if [ ! -f "$state/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost" -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
fi
# Trust the certificate the normal Debian way (ca-certificates-mono also fills Mono's store).
if ! cmp -s "$state/cert.pem" /usr/local/share/ca-certificates/mail-importer-imap.crt; then
    cp "$state/cert.pem" /usr/local/share/ca-certificates/mail-importer-imap.crt
    update-ca-certificates >/dev/null
fi
echo "importer:{PLAIN}importer-secret" > "$state/passwd"

dovecot -c "$conf"
for _ in $(seq 50); do
    if (exec 3<>/dev/tcp/127.0.0.1/993) 2>/dev/null; then
        exit 0
    fi
    sleep 0.2
done
echo "the IMAP server did not start; see $state/dovecot.log" >&2
exit 1
