# Sourced by .ci/run: the data-model editor (net48, Windows Forms) and the query library's net48 tests run under Mono,
# the editor on an X display.
# Installs Mono (mono-devel holds the netstandard facade its libraries need; Windows Forms) and Xvfb when
# absent, starts Xvfb on a free display and exports DISPLAY.
need=()
for p in mono-devel libmono-system-windows-forms4.0-cil xvfb; do
    dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends "${need[@]}"
fi

n=90
while [ -e /tmp/.X$n-lock ] || [ -e /tmp/.X11-unix/X$n ]; do n=$((n + 1)); done
Xvfb ":$n" -screen 0 1280x900x24 -nolisten tcp >/dev/null 2>&1 &
cleanup+=("kill $! 2>/dev/null")
for _ in $(seq 50); do [ -e /tmp/.X11-unix/X$n ] && break; sleep 0.1; done
export DISPLAY=":$n"
