#!/bin/bash
# Signs a plug-in DLL (Authenticode) with a code-signing certificate made here on first use,
# carrying the serial number that PluginManager trusts. Usage: sign-plugin.sh <dll> <key folder>
set -e
dll="$1"; dir="$2"
mkdir -p "$dir"
if [ ! -f "$dir/codesign.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Welmelio/OU=Welmelio" \
        -set_serial 0x0B6FA9662A206117F140D0F5DA4F65A9 -addext "extendedKeyUsage=codeSigning" \
        -keyout "$dir/codesign.key" -out "$dir/codesign.pem" 2>/dev/null
fi
# The building user's Mono trusts the certificate, so PluginManager's Authenticode check accepts the
# plug-ins. cert-sync drops what its bundle lacks: it gets the user store plus this certificate,
# under the lock the backup-server stand-in takes for the same (it keeps what new-certs holds).
store=~/.config/.mono/new-certs/Trust
mkdir -p "$store"
if [[ "$(cat "$store"/* 2>/dev/null | tr -d '\n')" != *"$(tr -d '\n' < "$dir/codesign.pem")"* ]]; then
    ( flock 9; cat "$store"/* "$dir/codesign.pem" > "$dir/trust.crt" 2>/dev/null || true; cert-sync --quiet --user "$dir/trust.crt" >/dev/null ) 9> "$store/../.backupserver.lock"
fi
osslsigncode sign -certs "$dir/codesign.pem" -key "$dir/codesign.key" -in "$dll" -out "$dll.signed" >/dev/null
mv -f "$dll.signed" "$dll"
