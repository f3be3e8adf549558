#!/usr/bin/env bash
# Instala y arranca, como root en una maquina nueva, lo que usan las pruebas y el ejemplo:
# MariaDB (en lugar de SQL Server) con la base de datos dbo, su usuario y el esquema de src/Schema.
set -euo pipefail
cd "$(dirname "$0")/.."

missing=()
command -v mariadbd >/dev/null || missing+=(mariadb-server)
if [ ${#missing[@]} -ne 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

mariadb -e "select 1" >/dev/null 2>&1 || service mariadb start >/dev/null
mariadb -e "CREATE DATABASE IF NOT EXISTS dbo;
    CREATE USER IF NOT EXISTS 'datasql'@'localhost' IDENTIFIED BY 'datasql';
    CREATE USER IF NOT EXISTS 'datasql'@'127.0.0.1' IDENTIFIED BY 'datasql';
    GRANT ALL ON dbo.* TO 'datasql'@'localhost';
    GRANT ALL ON dbo.* TO 'datasql'@'127.0.0.1';"
if [ "$(mariadb -N -e "select count(*) from information_schema.tables where table_schema='dbo' and table_name='W_SCRIPTS'")" = 0 ]; then
    mariadb dbo < src/Schema/W_TABLAS.sql
fi
