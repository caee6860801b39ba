#!/usr/bin/env bash
# Runs the program through stubs/start, from a clean run/, on .msu packages made here with gcab.
set -u
top=$(cd "$(dirname "$0")/.." && pwd)
run=$top/run
depot=$run/'bin\PatchDepot'
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

# has TEXT LINE [x]: TEXT holds LINE (with x, as a whole line)
has() { grep -q${3:-}F -- "$2" <<<"$1" || { echo "  missing: $2"; return 1; }; }

test_patch_run() {
  mkdir -p "$run" && echo "stale line" >"$run/patchlog.log" || return 1
  local n
  for n in 1 2; do
    mkdir "$work/$n" && (cd "$work/$n" && head -c 1024 /dev/urandom >KB$n.bin &&
      gcab -c -n Windows-KB$n.cab KB$n.bin && echo "<unattend/>" >Windows-KB$n.xml &&
      gcab -c -n "$work/p$n.msu" Windows-KB$n.cab Windows-KB$n.xml) || return 1
  done
  local out log
  out=$("$top/stubs/start" "$work/p1.msu" "$work/p2.msu" 2>&1)
  log=$(<"$run/patchlog.log")
  ! grep -q "stale line" <<<"$log" || { echo "  the log was not emptied"; return 1; }
  for n in 1 2; do
    has "$out" "DISM: added package $depot/Windows-KB$n.cab" &&
      has "$log" "Expanding $depot/p$n.msu" x &&
      has "$log" "Running DISM $depot/Windows-KB$n.cab" x &&
      has "$log" "Deleting $depot/p$n.msu" x &&
      has "$log" "Deleting $depot/Windows-KB$n.cab" x &&
      has "$log" "Deleting $depot/Windows-KB$n.xml" x || return 1
  done
  [ "$(grep -c '^Deleting ' <<<"$log")" -eq 6 ] || { echo "  not 6 Deleting lines"; return 1; }
  [ "$(tail -n 1 <<<"$log")" = "Attempting Reboot" ] || { echo "  the log does not end with the reboot"; return 1; }
  [ -z "$(ls -A "$depot")" ] || { echo "  PatchDepot is not empty"; return 1; }
  has "$out" "shutdown: restart requested" || return 1

  # A failed expand (not a cabinet) and a failed DISM run (a broken .cab): all is kept, no restart.
  (cd "$work" && echo broken >broken.msu && echo broken >Windows-KB3.cab &&
    gcab -c -n p3.msu Windows-KB3.cab) || return 1
  out=$("$top/stubs/start" "$work/p1.msu" "$work/p3.msu" "$work/broken.msu" 2>&1)
  log=$(<"$run/patchlog.log")
  has "$out" "DISM: added package $depot/Windows-KB1.cab" &&
    has "$log" "Expand failed with exit code 1" x &&
    has "$log" "DISM failed with exit code 1" x || return 1
  ! grep -q -e '^Deleting ' -e 'Attempting Reboot' -e 'restart requested' <<<"$log$out" ||
    { echo "  files deleted or a restart asked for after a failure"; return 1; }
  [ "$(ls "$depot" | wc -l)" -eq 6 ] || { echo "  not all 6 files kept"; return 1; }
}

test_nothing_to_do() {
  local out
  out=$("$top/stubs/start" 2>&1) || { echo "$out"; return 1; }
  [ ! -e "$run/patchlog.log" ] || { echo "  a log with no PatchDepot"; return 1; }
  mkdir "$depot" && echo note >"$depot/notes.txt" || return 1
  out+=$("$top/stubs/start" 2>&1) || { echo "$out"; return 1; }
  [ ! -e "$run/patchlog.log" ] || { echo "  a log with no .msu"; return 1; }
  [ -f "$depot/notes.txt" ] || { echo "  the .txt was deleted"; return 1; }
  ! grep -q "restart requested" <<<"$out" || { echo "  a restart was requested"; return 1; }
}

passed=0 failed=0
for t in test_patch_run test_nothing_to_do; do
  rm -rf "$run"
  if $t; then
    echo "ok: $t"; passed=$((passed + 1))
  else
    echo "FAIL: $t"; failed=$((failed + 1))
  fi
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
