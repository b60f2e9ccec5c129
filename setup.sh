#!/bin/bash
# Installs and starts what the build and the tests need: Mono, Firebird 3, Redis.
# Safe to run twice; runs as root.
set -e
cd "$(dirname "$0")"
PKGS="mono-devel mono-4.0-service firebird3.0-server firebird3.0-utils redis-server wkhtmltopdf"
missing=""
for p in $PKGS; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

# Redis on loopback
if ! redis-cli -p 6379 ping >/dev/null 2>&1; then
    redis-server --port 6379 --bind 127.0.0.1 --daemonize yes --dir /tmp
fi

# Firebird 3 as user firebird, listening on 127.0.0.1:3050
if ! pgrep -x firebird >/dev/null; then
    mkdir -p /run/firebird3.0 && chown firebird:firebird /run/firebird3.0
    su -s /bin/sh firebird -c "/usr/sbin/firebird >/dev/null 2>&1 &"
fi
for i in $(seq 1 30); do (echo > /dev/tcp/127.0.0.1/3050) 2>/dev/null && break; sleep 1; done

# SYSDBA password the test settings use, set from the one the package wrote
FB_PASSWORD=masterkey
. /etc/firebird/3.0/SYSDBA.password
if ! gsec -user sysdba -password "$FB_PASSWORD" -display sysdba >/dev/null 2>&1; then
    gsec -user sysdba -password "$ISC_PASSWORD" -modify sysdba -pw "$FB_PASSWORD"
    sed -i "s/^ISC_PASSWORD=.*/ISC_PASSWORD=\"$FB_PASSWORD\"/" /etc/firebird/3.0/SYSDBA.password
fi

# Test database from 001_BrasaDex/Schema.sql (then Schema.Query.sql, the report library's tables),
# created through the server (so it belongs to user firebird) when the file is missing;
# RECREATE_TEST_DB=1 drops and creates it again.
TEST_DB=/var/lib/firebird/3.0/data/fensatix_test.fdb
if [ "${RECREATE_TEST_DB:-0}" = 1 ] && [ -f "$TEST_DB" ]; then
    echo "DROP DATABASE;" | isql-fb -q -b -user SYSDBA -password "$FB_PASSWORD" "127.0.0.1:$TEST_DB"
fi
# The password tool (006) opens CRA.FDB in the install registry's directory; with no registry
# value that is the bare name, which this alias points at the test database.
grep -q "^CRA.FDB" /etc/firebird/3.0/databases.conf || echo "CRA.FDB = $TEST_DB" >> /etc/firebird/3.0/databases.conf
if [ ! -f "$TEST_DB" ]; then
    echo "CREATE DATABASE '127.0.0.1:$TEST_DB' USER 'SYSDBA' PASSWORD '$FB_PASSWORD' DEFAULT CHARACTER SET UTF8;" | isql-fb -q -b
    if ! isql-fb -q -b -user SYSDBA -password "$FB_PASSWORD" "127.0.0.1:$TEST_DB" -i 001_BrasaDex/Schema.sql \
        || { [ -f 001_BrasaDex/Schema.Query.sql ] \
             && ! isql-fb -q -b -user SYSDBA -password "$FB_PASSWORD" "127.0.0.1:$TEST_DB" -i 001_BrasaDex/Schema.Query.sql; }; then
        echo "DROP DATABASE;" | isql-fb -q -user SYSDBA -password "$FB_PASSWORD" "127.0.0.1:$TEST_DB"
        exit 1
    fi
fi
