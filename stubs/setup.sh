#!/usr/bin/env bash
# Instala y arranca, como root en una maquina nueva, lo que usan las pruebas y el ejemplo:
# MariaDB (en lugar de SQL Server) con la base de datos dbo, su usuario y el esquema de src/Schema;
# Azurite (en lugar de Azure blob storage) en 127.0.0.1:10000 con sus datos en una carpeta temporal.
set -euo pipefail
cd "$(dirname "$0")/.."

missing=()
command -v mariadbd >/dev/null || missing+=(mariadb-server)
if [ ${#missing[@]} -ne 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

command -v azurite-blob >/dev/null || npm install -g --silent azurite@3.35.0 >/dev/null

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

mariadb -e "select 1" >/dev/null 2>&1 || service mariadb start >/dev/null
mariadb -e "CREATE DATABASE IF NOT EXISTS dbo;
    CREATE USER IF NOT EXISTS 'datasql'@'localhost' IDENTIFIED BY 'datasql';
    CREATE USER IF NOT EXISTS 'datasql'@'127.0.0.1' IDENTIFIED BY 'datasql';
    GRANT ALL ON dbo.* TO 'datasql'@'localhost';
    GRANT ALL ON dbo.* TO 'datasql'@'127.0.0.1';"
if [ "$(mariadb -N -e "select count(*) from information_schema.tables where table_schema='dbo' and table_name='W_SCRIPTS'")" = 0 ]; then
    mariadb dbo < src/Schema/W_TABLAS.sql
fi

if ! listening 10000; then
    setsid azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$(mktemp -d)" --silent \
        --disableTelemetry --skipApiVersionCheck >/dev/null 2>&1 < /dev/null &
    for _ in $(seq 50); do listening 10000 && break; sleep 0.2; done
fi
