#!/usr/bin/env bash
# The test command: builds, then runs the self-test commands, both copies of
# WindowsRequirements.Tests(), each command-line job of SiteProgram.Main on a site made here by the
# preview, the server's start, the demo host's preview and the demo launcher under Xvfb.
# Needs what README.md installs, and stubs/install-site.sh run once. Ends with "N passed, N failed".
cd "$(dirname "$0")/.." || exit 2
# The windows need a display: the whole run goes under Xvfb.
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a bash "$0" "$@"
passed=0; failed=0
# check NAME EXPECTED COMMAND: passes when COMMAND succeeds and prints EXPECTED.
check() {
  local out
  if out=$(bash -c "$3" 2>&1) && grep -q -- "$2" <<<"$out"; then passed=$((passed+1)); echo "ok - $1"
  else failed=$((failed+1)); echo "FAILED - $1"; tail -n 25 <<<"$out"; fi
}
# wait_for SECONDS COMMAND: retries COMMAND once a second.
wait_for() { for _ in $(seq "$1"); do bash -c "$2" >/dev/null 2>&1 && return 0; sleep 1; done; return 1; }
export -f wait_for
finish() { echo "$passed passed, $failed failed"; [ "$failed" -eq 0 ]; exit $?; }

dotnet build ParcPilot360.slnx -nologo -v q -clp:ErrorsOnly || { failed=1; finish; }
work=$(mktemp -d); server="mono $PWD/out/server/ParcPilot360_Server.exe"
# Only the programs that this run started are ended, by their PID, with the windows they started.
started=""; stop() { for p in "$@"; do pkill -P "$p"; kill "$p"; done 2>/dev/null; sleep 1; }
trap 'stop $started; rm -rf "$work"' EXIT
export TMPDIR="$work"

for t in site road anticipation contracts load recovery; do check "--test-$t" "^PASS" "$server --test-$t"; done
check "WindowsRequirements.Tests() (serveur)" "^PASS" "csharp -r:out/server/ParcPilot360_Server.exe -e 'ParcPilot360.WindowsRequirements.Tests();'"
check "WindowsRequirements.Tests() (lanceur)" "^PASS" "csharp -r:out/demo/ParcPilot360_Demo.exe -e 'ParcPilot360.WindowsRequirements.Tests();'"

# The preview seeds its site in the temp folder; that site then serves the command-line jobs.
$server --preview-site > "$work/preview.log" 2>&1 & preview=$!; started="$started $!"
check "--preview-site" "Dépôt Horizon" "wait_for 90 'grep -q Preview $work/preview.log' && curl -s -c $work/jar -d '{\"login\":\"demo\",\"password\":\"DemoLocal2026!\"}' http://127.0.0.1:8444/api/login && curl -s -b $work/jar http://127.0.0.1:8444/api/state"
stop $preview
site="$work/site"; cp -r "$work/ParcPilot360V5-preview" "$site"
check "--record-usage" "OK : moyenne de 7.5 h/j, 5 jours" "$server --record-usage $site MH001 7.5 5"
check "--record-hours-followup" "seuil 1700 h" "$server --record-hours-followup $site MH001 $(date -d '-30 days' +%F) 1200 500"
# Follow-ups that name the forklift by a written form of its identifier instead of its id.
id=$(grep -o '"id":"[0-9a-f]\{32\}","code":"","name":"Chariot dépôt"' "$site/site.json" | cut -d'"' -f4)
sed -i "s/\"asset\":\"$id\"/\"asset\":\"MH-001\"/g" "$site/site.json"
check "--record-repair-identifiers" "OK : 2 enregistrement" "$server --record-repair-identifiers $site && ! grep -q MH-001 $site/site.json"
check "--verify-live-anticipation" "seuil heures 1700" "$server --verify-live-anticipation $site | grep -A9 'OK : pays FR, matériels 4, suivis 5'"
check "--verify-recovery-copy" "OK : sauvegarde réelle restaurée" "$server --verify-recovery-copy $site"
archive=$(ls "$site"/sauvegardes/site-*.zip | head -n 1); archive=${archive:-$site/aucune-archive.zip}
check "--verify-backup" "OK : archive complète" "$server --verify-backup $archive"
check "--restore-archive" "matériels 4, suivis 5" "$server --restore-archive $archive $work/restored && $server --verify-live-anticipation $work/restored"
check "--restore-archive vers un dossier existant refusé" "nouveau dossier vide" "! $server --restore-archive $archive $work/restored"

# The server's start on a configured site: HTTPS on 8443, automatic backup, client window.
mkdir -p "$work/data" && cp -r "$site" "$work/data/ParcPilot360Site"
cert="$HOME/.config/.mono/httplistener/8443.pem"
XDG_DATA_HOME="$work/data" $server --open-browser > "$work/server.log" 2>&1 & site_server=$!; started="$started $!"
check "serveur : site HTTPS" "ParcPilot360" "wait_for 90 'curl -sf --cacert $cert https://localhost:8443/' && curl -s --cacert $cert https://localhost:8443/"
check "serveur : sauvegarde automatique au démarrage" "site-auto-r" "wait_for 30 'ls $work/data/ParcPilot360Site/sauvegardes/site-auto-r*.zip' && ls $work/data/ParcPilot360Site/sauvegardes"
check "serveur --open-browser : fenêtre ParcPilot360_Application.exe" '"ParcPilot360"' "wait_for 60 'xwininfo -root -tree | grep -q \\\"ParcPilot360\\\":' && xwininfo -root -tree"
stop $site_server

mono out/demohost/ParcPilot360_DemoHost.exe --preview-demo > "$work/demo-preview.log" 2>&1 & demo=$!; started="$started $!"
check "ParcPilot360_DemoHost.exe --preview-demo" "Fourgon atelier" "wait_for 90 'grep -q 8445 $work/demo-preview.log' && curl -s -c $work/jar2 -d '{\"login\":\"demo\",\"password\":\"DemoLocal2026!\"}' http://127.0.0.1:8445/api/login && curl -s -b $work/jar2 http://127.0.0.1:8445/api/state"
stop $demo
check "ParcPilot360_Demo.exe --verify-demo" "^OK" "mono out/demo/ParcPilot360_Demo.exe --verify-demo $work/preuve.png && test -s $work/preuve.png && cat $work/preuve.png.txt"
finish
