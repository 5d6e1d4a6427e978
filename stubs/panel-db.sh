#!/usr/bin/env bash
# Stand-in for the panel's database server: MariaDB from Debian's packages on 127.0.0.1:3306 with
# lower_case_table_names=1, holding the database psa (user psa, password psa) with the schema of
# stubs/psa.sql. Installs MariaDB when it is missing and starts it when it is not running; loading
# the schema empties the panel but for its admin account.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mariadbd >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld
    setsid mariadbd --user=mysql --bind-address=127.0.0.1 --port=3306 --lower-case-table-names=1 \
        >/tmp/panel-db.log 2>&1 < /dev/null &
    for i in $(seq 60); do
        mariadb-admin ping --silent >/dev/null 2>&1 && break
        sleep 1
    done
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS psa;
    CREATE USER IF NOT EXISTS 'psa'@'%' IDENTIFIED BY 'psa';
    GRANT ALL ON psa.* TO 'psa'@'%';"
mariadb psa < psa.sql
