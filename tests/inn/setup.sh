#!/usr/bin/env bash
# Installs INN (Debian's inn2) on this machine, starts it on port 119 with the group test.group,
# and posts the two articles that the client's tests read. Run as root; running it again is harmless.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive

# The package's configure step stops where the machine's name is no domain; it is finished below.
dpkg -s inn2 > /dev/null 2>&1 || apt-get install -y -qq inn2 > /dev/null 2>&1 || true
sed -i -e 's/^#*domain:.*/domain: example.test/' -e 's/^#*server:.*/server: localhost/' /etc/news/inn.conf
# With no host listed for "peer ME", a local connection is a reader rather than a feed.
sed -i '/^peer ME {/,/^}/ s/^\( *hostname: *\).*/\1""/' /etc/news/incoming.conf
dpkg --configure -a > /dev/null

if ! su news -s /bin/sh -c '/usr/lib/news/bin/ctlinnd mode' > /dev/null 2>&1; then
    su news -s /bin/sh -c /usr/lib/news/bin/rc.news > /dev/null 2>&1
    for i in $(seq 1 60); do
        su news -s /bin/sh -c '/usr/lib/news/bin/ctlinnd mode' > /dev/null 2>&1 && break
        sleep 1
    done
fi

su news -s /bin/sh -c '/usr/lib/news/bin/ctlinnd newgroup test.group y' > /dev/null 2>&1 || true

post() {
    su news -s /bin/sh -c '/usr/lib/news/bin/inews -h' > /dev/null 2>&1 || true
}
post <<'ARTICLE'
From: Tester <tester@example.test>
Newsgroups: test.group
Subject: first
Message-ID: <mews-test-1@example.test>

One line.
ARTICLE
post <<'ARTICLE'
From: Tester <tester@example.test>
Newsgroups: test.group
Subject: second
Message-ID: <mews-test-2@example.test>

First line.
.A line that starts with a dot.
..Two dots.
Last line.
ARTICLE
# Wait until both articles can be read.
for i in $(seq 1 30); do
    su news -s /bin/sh -c '/usr/lib/news/bin/grephistory "<mews-test-2@example.test>"' > /dev/null 2>&1 && break
    sleep 1
done
