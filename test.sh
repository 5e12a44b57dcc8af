#!/usr/bin/env bash
# Installs what the tests need, starts a loopback FTP server and sshd for them, builds
# everything and runs the tests against a throw-away settings folder.
set -euo pipefail
cd "$(dirname "$0")"

need=()
[ -x /usr/sbin/sshd ] || need+=(openssh-server)
/usr/bin/python3 -c "import pyftpdlib" 2>/dev/null || need+=(python3-pyftpdlib)
command -v puttygen >/dev/null || need+=(putty-tools)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

work="$(mktemp -d)"
pids=()
cleanup() {
    for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done
    [ -f "$work/sshd.pid" ] && kill "$(cat "$work/sshd.pid")" 2>/dev/null || true
    rm -rf "$work"
}
trap cleanup EXIT

free_port() { /usr/bin/python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])'; }

# .NET gives no application data folder unless it exists.
export XDG_CONFIG_HOME="$work/config"
export XDG_DATA_HOME="$work/data"
mkdir -p "$XDG_CONFIG_HOME" "$XDG_DATA_HOME"

# FTP server
mkdir -p "$work/ftp"
export DALDENOR_FTP_HOST=127.0.0.1 DALDENOR_FTP_PORT="$(free_port)" DALDENOR_FTP_USER=tester DALDENOR_FTP_PASS=secret
/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p "$DALDENOR_FTP_PORT" -w -d "$work/ftp" \
    -u "$DALDENOR_FTP_USER" -P "$DALDENOR_FTP_PASS" >"$work/ftp.log" 2>&1 &
pids+=($!)

# SSH/SFTP server with key login for the user running the tests
mkdir -p "$work/ssh" "$work/sftp" /run/sshd
ssh-keygen -q -t ed25519 -N '' -f "$work/ssh/host_key"
ssh-keygen -q -t ed25519 -N '' -f "$work/ssh/client_key"
cp "$work/ssh/client_key.pub" "$work/ssh/authorized_keys"
chmod 600 "$work/ssh/authorized_keys"
export DALDENOR_SSH_HOST=127.0.0.1 DALDENOR_SSH_PORT="$(free_port)" DALDENOR_SSH_USER="$(id -un)"
export DALDENOR_SSH_KEY="$work/ssh/client_key" DALDENOR_SFTP_DIR="$work/sftp"
cat >"$work/ssh/sshd_config" <<CONF
Port $DALDENOR_SSH_PORT
ListenAddress 127.0.0.1
HostKey $work/ssh/host_key
PidFile $work/sshd.pid
AuthorizedKeysFile $work/ssh/authorized_keys
PubkeyAuthentication yes
PasswordAuthentication no
KbdInteractiveAuthentication no
PermitRootLogin prohibit-password
StrictModes no
UsePAM no
Subsystem sftp internal-sftp
CONF
/usr/sbin/sshd -f "$work/ssh/sshd_config" -E "$work/sshd.log"

for port in "$DALDENOR_FTP_PORT" "$DALDENOR_SSH_PORT"; do
    for _ in $(seq 50); do
        /usr/bin/python3 -c "import socket; socket.create_connection(('127.0.0.1', $port), 1)" 2>/dev/null && break
        sleep 0.2
    done
done

dotnet build DaldeNor.slnx -nologo -v q
dotnet test DaldeNor.slnx --no-build -nologo -v q "$@"
