#!/usr/bin/env bash
# Builds PortableUpdater, then runs it under mono once per case in a fresh folder, as the updated application would.
cd "$(dirname "$0")/.." && dotnet build -c Release -o bin >/dev/null || exit 1
root=$PWD passed=0 failed=0
var=$(grep -o '[A-Z]*_UPDATE_PLAN' src/PortableUpdater.cs | head -1)

# plan MODE SOURCE TARGET [FORMAT]: writes $t/plan.json with the pid of a process that has exited
plan() {
  true & wait $!
  nonce=$(cat /proc/sys/kernel/random/uuid)
  printf '{"format":%s,"nonce":"%s","pid":%s,"source":"%s","target":"%s","sha256":"%s","mode":"%s","version":"2.0"}' \
    "${4:-2}" "$nonce" $! "$2" "$3" "$(sha256sum < "$2" | cut -c1-64)" "$1" > "$t/plan.json"
}
update() { env "$@" mono bin/PortableUpdater.exe --plan "$t/plan.json"; code=$?; }
phase() { grep -q "\"phase\":\"$1\"" "$t/plan.json.status.json"; }
error() { grep -q "^$1" "$t/plan.json.error.txt"; }
# launched APP: APP was started with the plan's path and nonce
launched() {
  local log=${1%/*}/launched.log
  for _ in $(seq 50); do grep -q NONCE "$log" 2>/dev/null && break; sleep 0.1; done
  grep -qx "$1" "$log" && grep -qx "[A-Z]*_UPDATE_PLAN=$t/plan.json" "$log" && grep -qx "[A-Z]*_UPDATE_NONCE=$nonce" "$log"
}
download() { mkdir "$t/dl" && cp stubs/app "$t/dl/app" && echo "# new" >> "$t/dl/app" && plan portable "$t/dl/app" "$t/app" "$1"; }

portable_update() {
  download && update && [ $code = 0 ] && cmp -s "$t/dl/app" "$t/app" && cmp -s stubs/app "$t/app.previous" &&
    launched "$t/app" && phase launched && [ -s "$t/plan.json.ready.json" ]
}
installer_update() {
  mkdir "$t/inst" && plan nsis "$root/stubs/installer" "$t/inst/app" && update INSTDIR="$t/inst" "$var=leaked" &&
    [ $code = 0 ] && launched "$t/inst/app"
}
wrong_arguments() { mono bin/PortableUpdater.exe --plan; [ $? = 2 ]; }
other_format() {
  download 1 && update && [ $code = 1 ] && error "Invalid update plan" && phase failed
}
hash_mismatch() {
  download && echo "# changed" >> "$t/dl/app" && update && [ $code = 1 ] && error "Update hash mismatch" &&
    cmp -s stubs/app "$t/app" && phase failed
}
staging_fails() {
  download && touch "$t/app.$nonce.new" && update && [ $code = 1 ] && [ -s "$t/plan.json.error.txt" ] &&
    cmp -s stubs/app "$t/app" && launched "$t/dl/app"
}
installer_fails() {
  plan nsis "$root/stubs/installer" "$t/app" && update INSTDIR="$t/missing" && [ $code = 1 ] &&
    error "Installer exit code: " && launched "$t/app"
}

for case in portable_update installer_update wrong_arguments other_format hash_mismatch staging_fails installer_fails; do
  t=$(mktemp -d) && cp stubs/app "$t/app"
  if $case >/dev/null 2>&1; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $case"; fi
  rm -rf "$t"
done
echo "$passed passed, $failed failed"
[ $failed = 0 ]
