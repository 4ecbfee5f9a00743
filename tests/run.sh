#!/bin/bash
# Test di avvia: compila src/avvia e lo avvia, con il comando del README, in un nuovo progetto Ionic temporaneo.
radice=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$radice/src/avvia" -v q || exit 1
export PATH="$PATH:$radice/stubs"
cartella=$(mktemp -d)
cd "$cartella" || exit 1
trap 'taskkill /F /IM node.exe; cd /; rm -rf "$cartella"' EXIT
passati=0 falliti=0
verifica() { # $1: il lavoro; il resto: il comando che deve riuscire
	if "${@:2}"; then passati=$((passati + 1)); else falliti=$((falliti + 1)); echo "FALLITO: $1"; fi
}
avvia() { # $1: il file dove va l'uscita di avvia
	dotnet run --project "$radice/src/avvia" > "$1" 2>&1
}
attendi() { # $1: il file, $2: la riga attesa; al massimo 60 s
	for i in {1..120}; do grep -qxF "$2" "$1" && return; sleep 0.5; done; false
}

mkdir -p src/app src/environments .server
printf ' CHIAVE = valore \nURL=http://host/?a=b\nriga senza uguale\n' > .env
echo '{"name":"prova","scripts":{"ionic:serve":"node serve.js"}}' > package.json
echo '{"name":"prova","type":"custom"}' > ionic.config.json
echo "console.log('app avviata'); setInterval(() => {}, 1000);" > serve.js
echo '{}' > .server/package.json
echo '{"compilerOptions":{"module":"commonjs"}}' > .server/tsconfig.json
printf "import environment from '../src/app/environment';\nconsole.log('server: ' + environment.CHIAVE);\n" > .server/index.ts

# Senza node_modules: npm i
avvia uscita1
verifica "npm i senza node_modules" grep -qx -- "- Pacchetti Npm installati" uscita1
verifica "package-lock.json di npm i" test -f package-lock.json

# Con node_modules: niente npm i; e i processi node della cartella vengono chiusi
mkdir node_modules && rm package-lock.json
node -e 'setInterval(() => {}, 1000)' & vecchio=$!
avvia uscita2
verifica "npm già installato" grep -qx -- "- Pacchetti Npm già installati" uscita2
verifica "niente npm i con node_modules" test ! -e package-lock.json
kill $vecchio 2>/dev/null; wait $vecchio # 137 se l'ha chiuso taskkill, 143 se l'ha chiuso questo kill
verifica "taskkill di node" test $? = 137
verifica "environment del server" diff src/app/environment.ts <(printf "const environment = {\n\tCHIAVE: 'valore',\n\tURL: 'http://host/?a=b'\n};\n\nexport default environment;")
verifica "environment di Angular" diff src/environments/environment.ts <(printf "export const environment = {\n\tproduction: false,\n\tCHIAVE: 'valore',\n\tURL: 'http://host/?a=b'\n};")
verifica "messaggio di Angular" grep -qx -- "- File environment Angular scritto" uscita2
verifica "avvio del server" attendi uscita2 "server: valore"
verifica "avvio dell'app" attendi uscita2 "[npm] app avviata"
verifica "code ." attendi uscita2 "$cartella"
echo "$passati passed, $falliti failed"
((falliti == 0))
