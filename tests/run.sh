#!/usr/bin/env bash
# Builds the installer and runs each job in test mode (/test DIR) against the stand-in licence server.
cd "$(dirname "$0")/.." || exit 1
dotnet build -nologo -v q gX-School.csproj || exit 1
t=$(mktemp -d) port=$((20000 + RANDOM % 20000)) pass=0 fail=0
python3 stubs/licence_server.py $port 2>/dev/null & server=$!
trap 'kill $server; rm -rf "$t"' EXIT
sleep 1
ok() { if "$@"; then ((pass++)); else ((fail++)); echo "FAIL: $*"; fi; }
# run DIR EXIT ARGS...: the program in test mode in $t/DIR ends with exit code EXIT
run() { mono bin/gX-School.exe /test "$t/$1" "${@:3}"; [[ $? == "$2" ]]; }
has() { grep -qF -- "$2" "$t/$1/result.txt"; }

ok run code 1 /code "abcd-1234" /server http://127.0.0.1:$port
ok has code "Checking the licence"
ok has code "ERROR Licence code ABCD1234 is not valid."
ok run nocode 1
ok has nocode "ERROR Enter the licence code."
# a reply whose signature is not the licence server's
echo '{"lease": "eyJhcHAiOiAic2Nob29sIn0=", "sig": "'"$(head -c 64 /dev/zero | base64 -w0)"'"}' > "$t/forged.json"
ok run forged 1 /activation "$t/forged.json"
ok has forged "ERROR The activation is not valid."
ok run remote 2 /server http://example.com
ok run update 1 /update
ok has update "is not activated"
mkdir -p "$t/un/gx-school" "$t/un/RalveRix School"
touch "$t/un/gx-school/RalveRix School.exe" "$t/un/RalveRix School.url" "$t/un/RalveRix School/licence.json"
ok run un 0 /uninstall
ok has un OK
ok [ ! -e "$t/un/gx-school" ]
ok [ ! -e "$t/un/RalveRix School.url" ]
ok [ -e "$t/un/RalveRix School/licence.json" ]

echo "$pass passed, $fail failed"
((fail == 0))
