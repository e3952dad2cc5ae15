#!/usr/bin/env bash
# Installer stand-in: does here what ParcPilot360's Windows installer does on a site's PC.
# - a self-signed certificate for port 8443 where Mono's HttpListener reads it
#   (~/.config/.mono/httplistener/8443.cer and 8443.pvk), trusted in Mono's certificate store so that
#   the client window accepts https://localhost:8443/;
# - in Mono's registry, the values that WindowsRequirements.Check reads: .NET Framework 4.8
#   (Release 528040) and the display runtime, at the version of the WebView2 stand-in (1.0.0.0).
# It runs as the account that starts the server; run it again at will.
set -euo pipefail
listener="$HOME/.config/.mono/httplistener"
mkdir -p "$listener"
if [ ! -f "$listener/8443.cer" ] || [ ! -f "$listener/8443.pvk" ]; then
  work=$(mktemp -d)
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,DNS:$(hostname),IP:127.0.0.1" \
    -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
  openssl x509 -in "$work/cert.pem" -outform DER -out "$listener/8443.cer"
  openssl rsa -in "$work/key.pem" -outform PVK -pvk-none -out "$listener/8443.pvk" 2>/dev/null
  rm -rf "$work"
fi
openssl x509 -inform DER -in "$listener/8443.cer" -out "$listener/8443.pem"
cert-sync --quiet --user "$listener/8443.pem"
csharp -e 'Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full").SetValue("Release", 528040);
Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}").SetValue("pv", "1.0.0.0");'
echo "Installation locale prête : certificat du port 8443 et prérequis enregistrés."
