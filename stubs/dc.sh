#!/usr/bin/env bash
# Stand-in for the Active Directory domain controller: a throwaway Samba AD DC (Debian's samba)
# on 127.0.0.1, provisioned into a temporary folder and seeded with the sample data. It runs
# "$@" against it with ADSI_SERVER, ADSI_USERNAME and ADSI_PASSWORD set for the
# System.DirectoryServices stand-in, then stops the DC, removes the folder and exits with the
# command's status.
# Usage: stubs/dc.sh COMMAND [ARGUMENT...]
set -eu
if ! command -v samba-tool >/dev/null; then
	apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y samba
fi
PATH=$PATH:/usr/sbin

admin_password='Adm1n!Passw0rd'
dir=$(mktemp -d)
conf=$dir/etc/smb.conf
pid=
cleanup() {
	set +e
	[ -n "$pid" ] && kill "$pid" && wait "$pid"
	rm -rf "$dir"
} 2>/dev/null
trap cleanup EXIT
trap 'exit 1' INT TERM

samba-tool domain provision --targetdir="$dir" --realm=EXAMPLE.TEST --domain=EXAMPLE \
	--host-name=dc1 --server-role=dc --dns-backend=NONE --adminpass="$admin_password" \
	--option="interfaces = lo" --option="bind interfaces only = yes" \
	--option="server services = ldap" >"$dir/provision.log" 2>&1
# Only the LDAP server runs. Without this line Samba refuses simple binds over plain LDAP.
sed -i 's/^\[global\]$/[global]\n\tldap server require strong auth = no/' "$conf"

# The sample data: OU=Staff; alice, and bob who must change his password; Sales holding alice;
# Managers holding Sales.
tool() { samba-tool "$@" -s "$conf" >/dev/null; }
tool ou add OU=Staff
tool user add alice 'Al1ce!Passw0rd' --use-username-as-cn --given-name=Alice --initials=B \
	--surname=Archer --mail-address=alice@example.test --department=Sales
tool user add bob 'B0b!Passw0rd' --use-username-as-cn --given-name=Bob --surname=Baker \
	--must-change-at-next-login
# samba-tool stores initials as "B."; its editor step takes the dot off again.
printf '#!/bin/sh\nsed -i "s/^initials: B\\.$/initials: B/" "$1"\n' >"$dir/editor"
chmod +x "$dir/editor"
tool user edit alice --editor="$dir/editor"
tool group add Sales
tool group add Managers
tool group addmembers Sales alice
tool group addmembers Managers Sales

samba -s "$conf" -i -M single >"$dir/samba.log" 2>&1 &
pid=$!
for _ in $(seq 120); do
	(exec 3<>/dev/tcp/127.0.0.1/389) 2>/dev/null && break
	sleep 0.5
done

export ADSI_SERVER=localhost:389 ADSI_USERNAME='EXAMPLE\Administrator' ADSI_PASSWORD=$admin_password
status=0
"$@" || status=$?
exit $status
