#!/usr/bin/env bash
# Installs Debian's openssh-server when missing and runs a foreground sshd for the SFTP tests on
# 127.0.0.1:2222 with its own config, an ed25519 host key and a throwaway user (sftptest).
set -euo pipefail
D=/tmp/ftprush-sftp
if (exec 3<>/dev/tcp/127.0.0.1/2222) 2>/dev/null; then exit 0; fi
if [ ! -x /usr/sbin/sshd ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq && apt-get install -y -qq --no-install-recommends openssh-server >/dev/null
fi
mkdir -p $D/sshd $D/home /run/sshd
chmod 755 $D /run/sshd
id sftptest >/dev/null 2>&1 || useradd -M -d $D/home -s /bin/bash sftptest
echo 'sftptest:sftptest123' | chpasswd
chown sftptest:sftptest $D/home
[ -f $D/sshd/key ] || ssh-keygen -q -t ed25519 -N "" -f $D/sshd/key
cat > $D/sshd/sshd_config <<CONF
Port 2222
ListenAddress 127.0.0.1
HostKey $D/sshd/key
PidFile $D/sshd/sshd.pid
AllowUsers sftptest
PermitRootLogin no
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication no
AuthorizedKeysFile none
UsePAM yes
PrintMotd no
X11Forwarding no
AllowTcpForwarding no
Subsystem sftp internal-sftp
CONF
setsid /usr/sbin/sshd -D -e -f $D/sshd/sshd_config > $D/sshd.out 2>&1 < /dev/null &
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/2222) 2>/dev/null && exit 0; sleep 0.1; done
cat $D/sshd.out; exit 1
