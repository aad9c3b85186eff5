#!/usr/bin/env bash
# Starts ValvoVia here: Wine (from Debian) stands in for Windows, the host. Everything runs inside network
# namespaces of its own, because the program scans its subnet: the PC's (lo and veth0 with 10.77.0.10/24; Xvfb,
# Chromium and ValvoVia.exe (win-x64) under Wine) and the devices' (veth1 with the copier stand-ins 10.77.0.35/24, ...
# and the upload stand-in, running natively), so that the PC holds only its own address.
#
#   stubs/run-under-wine.sh [ValvoVia arguments]     start everything, run the program, clean up when it exits
#   stubs/run-under-wine.sh --attach [arguments]      start ValvoVia.exe once more in the running namespace
#   stubs/run-under-wine.sh --exec COMMAND [...]      run a command inside the PC's running namespace (DISPLAY set)
#
# The PC's address can be changed while it runs (job 11), e.g.:
#   ip -n valvovia addr del 10.77.0.10/24 dev veth0; ip -n valvovia addr add 10.77.0.20/24 dev veth0
#   ip -n valvovia route add default via 10.77.0.1 dev veth0
# Settings (environment): VALVOVIA_RUN_DIR (default /tmp/valvovia-wine), VALVOVIA_COPIERS (default
# "10.77.0.35=iR-ADV C3530"; more copiers separated by ';'), VALVOVIA_TIMEOUT (seconds, default 3600),
# VALVOVIA_COPIER_ARGS (options for every copier stand-in: --legacy, --admin-user U, --admin-password P; each keeps
# its address book in $RUN/book-IP.json), VALVOVIA_REG (extra .reg file imported into the prefix, e.g. features). Windows print management comes
# from the PowerShell stand-in (stubs/PowerShellStandIn), put into the prefix as powershell.exe. The diagnostics upload
# stand-in listens on https://10.77.0.50/copier/api_canon_diagnostics.php with key ID cpk1 and the base64 key in
# $RUN/upload-key.txt (VALVOVIA_UPLOAD_KEY / VALVOVIA_UPLOAD_KEY_ID start it with others); only the prefix trusts it.
set -euo pipefail

ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN=${VALVOVIA_RUN_DIR:-/tmp/valvovia-wine}
NS=valvovia
DEV_NS=valvovia-devices
PC_IP=10.77.0.10
UPLOAD_IP=10.77.0.50
DISPLAY_NO=:77
COPIERS=${VALVOVIA_COPIERS:-10.77.0.35=iR-ADV C3530}
export WINEPREFIX=$RUN/prefix WINEDEBUG=-all DISPLAY=$DISPLAY_NO

in_ns() { ip netns exec "$NS" "$@"; }
in_dev() { ip netns exec "$DEV_NS" "$@"; }
ns_pids() { ip netns pids "$NS" 2>/dev/null; ip netns pids "$DEV_NS" 2>/dev/null; }

case "${1:-}" in
  --attach) shift; exec ip netns exec "$NS" timeout "${VALVOVIA_TIMEOUT:-3600}" wine "$RUN/app/ValvoVia.exe" "$@" ;;
  --exec) shift; exec ip netns exec "$NS" "$@" ;;
esac

if ip netns list | grep -qE "^($NS|$DEV_NS)( |$)"; then
  echo "The namespace $NS or $DEV_NS exists already: another run is active (use --attach), or delete them: ip netns del NAME" >&2
  exit 1
fi
# A wineserver for this prefix outside the namespace would make Wine use the host's interfaces.
for pid in $(pgrep -x wineserver || true); do
  if tr '\0' '\n' < "/proc/$pid/environ" 2>/dev/null | grep -qx "WINEPREFIX=$WINEPREFIX"; then
    echo "A wineserver for $WINEPREFIX is running outside the namespace (PID $pid); end it first (wineserver -k)." >&2
    exit 1
  fi
done

need=()
for tool in wine:wine64 Xvfb:xvfb openbox:openbox xdotool:xdotool import:imagemagick chromium:chromium; do
  command -v "${tool%%:*}" >/dev/null || need+=("${tool#*:}")
done
[ -d /usr/share/fonts/truetype/nanum ] || need+=(fonts-nanum)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" wine iproute2 >/dev/null
fi

mkdir -p "$RUN"
dotnet publish "$ROOT/src/ValvoVia.csproj" -c Release -r win-x64 --self-contained -p:WebView2StandIn=true \
  -o "$RUN/app" -v quiet -nologo
dotnet build "$ROOT/stubs/CopierStandIn/CopierStandIn.csproj" -c Release -o "$RUN/copier" -v quiet -nologo
dotnet build "$ROOT/stubs/DiagnosticsUploadStandIn/DiagnosticsUploadStandIn.csproj" -c Release -o "$RUN/upload" -v quiet -nologo
dotnet publish "$ROOT/stubs/PowerShellStandIn/PowerShellStandIn.csproj" -c Release -r win-x64 --self-contained \
  -o "$RUN/powershell" -v quiet -nologo

PIDS=()
cleanup() {
  set +e
  in_ns env WINEPREFIX="$WINEPREFIX" wineserver -k 2>/dev/null
  for pid in "${PIDS[@]}" $(ns_pids); do kill "$pid" 2>/dev/null; done
  sleep 2
  for pid in $(ns_pids); do kill -9 "$pid" 2>/dev/null; done
  wait 2>/dev/null
  ip netns del "$NS" 2>/dev/null
  ip netns del "$DEV_NS" 2>/dev/null
}
trap cleanup EXIT

ip netns add "$NS"
ip netns add "$DEV_NS"
in_ns ip link set lo up
in_dev ip link set lo up
in_ns ip link add veth0 type veth peer name veth1 netns "$DEV_NS"
in_ns ip addr add "$PC_IP/24" dev veth0
in_dev ip addr add "$UPLOAD_IP/24" dev veth1
IFS=';' read -ra copier_list <<< "$COPIERS"
# The stand-ins' addresses sit on the peer in the devices' namespace, so the PC holds only its own IP.
for copier in "${copier_list[@]}"; do in_dev ip addr add "${copier%%=*}/24" dev veth1; done
in_dev ip link set veth1 up
in_ns ip link set veth0 up
in_ns ip route add default via 10.77.0.1 dev veth0

ip netns exec "$NS" Xvfb "$DISPLAY_NO" -screen 0 1280x1000x24 -nolisten tcp >/dev/null 2>&1 & PIDS+=($!)
sleep 1
ip netns exec "$NS" openbox >/dev/null 2>&1 & PIDS+=($!)

# Headless Chromium does the rendering for the WebView2 stand-in (stubs/WebView2StandIn), over DevTools on 9222.
ip netns exec "$NS" chromium --headless --no-sandbox --disable-gpu --disable-background-networking --disable-component-update \
  --disable-sync --no-first-run --remote-debugging-address=127.0.0.1 --remote-debugging-port=9222 \
  --user-data-dir="$(mktemp -d "$RUN/chromium.XXXXXX")" about:blank > "$RUN/chromium.log" 2>&1 & PIDS+=($!)

for copier in "${copier_list[@]}"; do
  ip=${copier%%=*}
  # shellcheck disable=SC2086 # VALVOVIA_COPIER_ARGS holds several options
  in_dev dotnet "$RUN/copier/CopierStandIn.dll" --ip "$ip" --model "${copier#*=}" --jobs "$RUN/jobs/$ip" \
    --book "$RUN/book-$ip.json" ${VALVOVIA_COPIER_ARGS:-} > "$RUN/copier-$ip.log" 2>&1 & PIDS+=($!)
done

[ -f "$RUN/upload-key.txt" ] || head -c 32 /dev/urandom | base64 > "$RUN/upload-key.txt"
in_dev dotnet "$RUN/upload/DiagnosticsUploadStandIn.dll" --url "https://$UPLOAD_IP/copier/api_canon_diagnostics.php" \
  --key-id "${VALVOVIA_UPLOAD_KEY_ID:-cpk1}" --key "${VALVOVIA_UPLOAD_KEY:-$(cat "$RUN/upload-key.txt")}" \
  --store "$RUN/uploads" --cert-dir "$RUN/upload-cert" > "$RUN/upload.log" 2>&1 & PIDS+=($!)

if [ ! -f "$WINEPREFIX/system.reg" ]; then
  in_ns wineboot -i >/dev/null 2>&1
  cp /usr/share/wine/fonts/* "$WINEPREFIX/drive_c/windows/Fonts/" 2>/dev/null || true
  in_ns wine reg add 'HKLM\Software\Microsoft\Windows NT\CurrentVersion\FontSubstitutes' /v 'Malgun Gothic' /t REG_SZ /d NanumGothic /f >/dev/null
  in_ns wine reg add 'HKLM\Software\Microsoft\Windows NT\CurrentVersion\FontLink\SystemLink' /v Tahoma /t REG_MULTI_SZ /d 'NanumGothic.ttf,NanumGothic' /f >/dev/null
  in_ns wine reg add 'HKLM\Software\Microsoft\Windows NT\CurrentVersion\FontLink\SystemLink' /v 'Tahoma Bold' /t REG_MULTI_SZ /d 'NanumGothicBold.ttf,NanumGothic Bold' /f >/dev/null
  in_ns wine reg delete 'HKLM\Software\Microsoft\Windows NT\CurrentVersion\AeDebug' /v Debugger /f >/dev/null 2>&1 || true
  cp /usr/share/fonts/truetype/nanum/NanumGothic*.ttf "$WINEPREFIX/drive_c/windows/Fonts/"
fi
mkdir -p "$WINEPREFIX/drive_c/windows/system32/WindowsPowerShell/v1.0"
# On every run: wineboot writes Wine's own powershell.exe here, newer than the stand-in's.
cp -r "$RUN/powershell/." "$WINEPREFIX/drive_c/windows/system32/WindowsPowerShell/v1.0/"
for _ in 1 2 3 4 5 6 7 8 9 10; do [ -f "$RUN/upload-cert/server.cer" ] && break; sleep 1; done
in_ns wine powershell -Command "Import-Certificate -FilePath 'Z:$RUN/upload-cert/server.cer' -CertStoreLocation 'Cert:\LocalMachine\Root'" >/dev/null
[ -z "${VALVOVIA_REG:-}" ] || in_ns wine regedit /S "$VALVOVIA_REG"

echo "ValvoVia under Wine: DISPLAY=$DISPLAY_NO, PC $PC_IP, copiers: $COPIERS (logs in $RUN)"
in_ns timeout "${VALVOVIA_TIMEOUT:-3600}" wine "$RUN/app/ValvoVia.exe" "$@" || true
