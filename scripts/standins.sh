# Sourced by the start scripts: builds the program's project ($1) and the portal stand-in, starts
# the database (writing smart.ini into the folder $2) and the portal receiver on 127.0.0.1:5599
# (what it receives lands in stubs/portal/recebidos), and puts the Windows tools' stand-ins on PATH.
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
export LANG=pt_BR.UTF-8 DOTNET_CLI_UI_LANGUAGE=en MONO_IOMAP=all PATH="$ROOT/stubs/bin:$PATH"
dotnet build -v q --nologo "$ROOT/$1" >/dev/null
dotnet build -v q --nologo "$ROOT/stubs/portal" >/dev/null
"$ROOT/scripts/db.sh" start "$2"
if ! (exec 3<>/dev/tcp/127.0.0.1/5599) 2>/dev/null; then
    nohup "$ROOT/stubs/portal/bin/Debug/net10.0/portal" 5599 "$ROOT/stubs/portal/recebidos" > "$ROOT/stubs/portal/portal.log" 2>&1 &
fi
