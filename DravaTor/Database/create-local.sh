#!/bin/sh
# Starts the local Firebird 3 server when it is not running, makes the login dravator/dravator and
# creates the database /var/lib/firebird/3.0/data/dravator.fdb anew from dravator.sql. Run as root.
set -e
here=$(cd "$(dirname "$0")" && pwd)
db=/var/lib/firebird/3.0/data/dravator.fdb
if ! pgrep -x fbguard >/dev/null; then
	start-stop-daemon --start --quiet --chuid firebird:firebird --exec /usr/sbin/fbguard -- -daemon -forever
	sleep 2
fi
. /etc/firebird/3.0/SYSDBA.password
tmp=/var/lib/firebird/3.0/data/users_tmp.fdb
rm -f "$tmp"
isql-fb -b -q -ch UTF8 <<SQL
CREATE DATABASE 'localhost:$tmp' USER 'SYSDBA' PASSWORD '$ISC_PASSWORD';
CREATE OR ALTER USER dravator PASSWORD 'dravator' GRANT ADMIN ROLE;
COMMIT;
DROP DATABASE;
SQL
if [ -f "$db" ]; then
	echo "DROP DATABASE;" | isql-fb -b -q -user dravator -password dravator "localhost:$db"
fi
isql-fb -b -q -ch UTF8 <<SQL
CREATE DATABASE 'localhost:$db' USER 'dravator' PASSWORD 'dravator' ROLE 'RDB\$ADMIN' DEFAULT CHARACTER SET WIN1250;
INPUT '$here/dravator.sql';
SQL
