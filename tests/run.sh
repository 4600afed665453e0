#!/usr/bin/env bash
# Runs Program.exe under Mono, as its users do, on a copy of the sample database in stubs/.
cd "$(dirname "$0")/.." || exit 2
export MONO_IOMAP=all
EXE=$PWD/bin/Debug/net48/Program.exe
T=$(mktemp -d)
trap 'rm -rf "$T"' EXIT
cp -r stubs/fifa13 "$T"
DB=$T/fifa13/data/db/fifa_ng_db.db
META=$T/fifa13/data/db/fifa_ng_db-meta.xml
passed=0
failed=0

check()
{
	local name=$1
	shift
	if "$@"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $name"; fi
}
text() { iconv -f UTF-16 -t UTF-8 "$1" | tr -d '\r'; }
put() { printf '%s' "$2" | iconv -f UTF-8 -t UTF-16 > "$1"; }

# 1. Export with the files named
out=$(mono "$EXE" -e "$T/out" "$DB" "$META")
check "export prints each table" [ "$out" = $'Exporting teams\nExporting players' ]
check "export writes teams.txt" [ "$(text "$T/out/teams.txt")" = $'teamid\tteamname\n1\tArsenal\n10\tManchester City' ]
check "export writes players.txt" [ "$(text "$T/out/players.txt")" = $'playerid\tcommonname\n16\tCasillas\n41\tIniesta\n20801\tCristiano Ronaldo' ]

# 2. Import, and export again
cp "$DB" "$T/first.db"
put "$T/out/players.txt" $'playerid\tcommonname\r\n16\tIker\\nCasillas\r\n42\tback\\\\nslash\r\n99\tNewcomer\r\n'
out=$(mono "$EXE" -i "$T/out" "$DB" "$META")
check "import prints each table and the save" [ "$out" = $'Imported teams\nImported players\nSaving database' ]
check "import keeps the old database as .bak" cmp -s "$DB.bak" "$T/first.db"
check "import saves a real line break" grep -Pzq '>Iker\nCasillas<' "$DB"
check "import keeps a literal backslash" grep -Fq '>back\nslash<' "$DB"
mono "$EXE" -e "$T/again" "$DB" "$META" > /dev/null
check "export after import gives the new rows, the line break as \\n" [ "$(text "$T/again/players.txt")" = $'playerid\tcommonname\n16\tIker\\nCasillas\n42\tback\\\\nslash\n99\tNewcomer' ]

# 3. A header that does not match its table
cp "$DB" "$T/second.db"
put "$T/out/teams.txt" $'teamid\tname\r\n2\tChelsea\r\n'
out=$(mono "$EXE" -i "$T/out" "$DB" "$META")
check "a wrong header is refused and the database still saved" [ "$out" = "Cannot import $T/out\\teams.txt"$'\nImported players\nSaving database' ]
check "the save after a refused file overwrites the .bak" cmp -s "$DB.bak" "$T/second.db"
mono "$EXE" -e "$T/third" "$DB" "$META" > /dev/null
check "a refused file leaves its table's rows" cmp -s "$T/third/teams.txt" "$T/again/teams.txt"
put "$T/out/teams.txt" $'teamid\tteamname\r\n2\tChelsea\r\nthree\tEverton\r\n'
put "$T/out/players.txt" $'playerid\tcommonname\r\n7\r\n'
out=$(mono "$EXE" -i "$T/out" "$DB" "$META" 2>&1)
check "a bad value or a short row is refused" [ "$out" = "Cannot import $T/out\\teams.txt"$'\n'"Cannot import $T/out\\players.txt"$'\nSaving database' ]
mono "$EXE" -e "$T/fourth" "$DB" "$META" > /dev/null
check "a refused row leaves its table's rows" diff -r "$T/fourth" "$T/third"

# 4. The install folder from the registry
KEY="$T/registry/LocalMachine/software/ea sports/fifa 13"
mkdir -p "$KEY"
printf '<values>\n<value name="Install Dir" type="string">%s\\</value>\n</values>\n' "$T/fifa13" > "$KEY/values.xml"
MONO_REGISTRY_PATH=$T/registry mono "$EXE" -e "$T/installed" x > /dev/null
check "three arguments export from the install folder" cmp -s "$T/installed/players.txt" "$T/third/players.txt"
out=$(MONO_REGISTRY_PATH=$T/empty mono "$EXE" -e "$T/none" x)
check "three arguments and no key cannot open the database" [ "$out" = "Unable to open the database: " ]

# 5. The messages
check "two arguments" [ "$(mono "$EXE" -e "$T/out")" = "To use only with gameplayzer" ]
check "an unknown verb" [ "$(mono "$EXE" -x "$T/out" "$DB" "$META")" = "Unknown command: -x" ]
check "import from a missing folder" [ "$(mono "$EXE" -i "$T/missing" "$DB" "$META")" = "Cannot find the directory: $T/missing" ]
check "a missing database" [ "$(mono "$EXE" -e "$T/out" "$T/missing.db" "$META")" = "Unable to open the database: $T/missing.db" ]

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
