# Sourced by .ci/run: the query library's tests also run for net48 (the editor's target) under Mono.
command -v mono >/dev/null || { apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-devel; }
