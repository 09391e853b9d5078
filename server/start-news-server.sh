#!/usr/bin/env bash
# Starts INN 2 (Debian's inn2) on 127.0.0.1 for the download job: installs it when missing,
# sets up reader login and the reader port from setting.dat, starts innd and nnrpd when they
# are not running, and posts the articles that sample.nzb names, but its missing segment.
# Run as root from the repository's root; a second run leaves a running server alone.
set -eu
port=$(sed -n 2p setting.dat | tr -d '\r')
user=$(sed -n 3p setting.dat | tr -d '\r')
pass=$(sed -n 4p setting.dat | tr -d '\r')
bin=/usr/lib/news/bin
asnews() { su news -s /bin/sh -c "$1"; }

if ! dpkg -s inn2 2>/dev/null | grep -q '^Status: install ok installed'; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y inn2 || true
  # The post-install step needs a domain, since the host name has none.
  sed -i 's/^#domain:.*/domain: localdomain/; s/^#bindaddress:.*/bindaddress: 127.0.0.1/' /etc/news/inn.conf
  dpkg --configure -a
fi

# Readers log in with setting.dat's user name and password.
echo "$user:$(openssl passwd -6 "$pass")" > /etc/news/readers.passwd
chown news /etc/news/readers.passwd
chmod 600 /etc/news/readers.passwd
cat > /etc/news/readers.conf <<'CONF'
auth "readers" {
    auth: "ckpasswd -f /etc/news/readers.passwd"
}
access "readers" {
    users: "*"
    newsgroups: "*"
    access: RPA
}
CONF

mkdir -p /run/news && chown news:news /run/news
# A pid file may be left from another machine's run, so each server is asked, not its pid file.
if ! asnews "$bin/ctlinnd -s mode" 2>/dev/null; then
  asnews "$bin/rc.news"
fi
if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
  asnews "$bin/nnrpd -D -p $port -4 127.0.0.1"
fi
for i in $(seq 30); do
  asnews "$bin/ctlinnd -s newgroup alt.binaries.test y" 2>/dev/null && break
  sleep 1
done

# Posts each article over the reader protocol; one already there is refused, which is fine.
exec 3<>"/dev/tcp/127.0.0.1/$port"
say() { printf '%s\r\n' "$1" >&3; IFS= read -r answer <&3; echo "$1 -> ${answer%$'\r'}" | sed 's/PASS .* ->/PASS * ->/'; }
IFS= read -r answer <&3
say "AUTHINFO USER $user"
say "AUTHINFO PASS $pass"
for id in vacation.1 vacation.3 readme.1 readme.2; do
  say POST
  printf 'From: poster@example.com\r\nNewsgroups: alt.binaries.test\r\nSubject: %s\r\nMessage-ID: <%s@example.com>\r\n\r\n' "$id" "$id" >&3
  say "$(printf 'This is %s.\r\n..A line that begins with a dot.\r\n.' "$id")"
done
say QUIT
exec 3>&-
