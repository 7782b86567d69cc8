#!/bin/bash
# Makes the self-signed certificate that Mono's HttpListener needs to serve HTTPS on a port.
port=${1:-8443}
dir=$HOME/.config/.mono/httplistener
mkdir -p "$dir"
[ -f "$dir/$port.cer" ] || makecert -r -n CN=localhost -sv "$dir/$port.pvk" "$dir/$port.cer" >/dev/null
