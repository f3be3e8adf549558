#!/usr/bin/env bash
# Instala y arranca, como root en una maquina nueva, lo que usan las pruebas y el ejemplo (ver README):
# - MariaDB (en lugar de SQL Server) con la base de datos dbo, su usuario y el esquema de src/Schema;
# - Azurite (en lugar de Azure blob storage) en 127.0.0.1:10000 con sus datos en una carpeta temporal;
# - una CA de prueba y un certificado para localhost y api.sendgrid.com, en /tmp/datasql-stubs;
# - el receptor SMTP (smtp_receiver.py) en 127.0.0.1:25 y el stand-in de SendGrid (sendgrid.py) en 127.0.0.1:3128.
set -euo pipefail
cd "$(dirname "$0")/.."
STATE=/tmp/datasql-stubs

missing=()
command -v mariadbd >/dev/null || missing+=(mariadb-server)
/usr/bin/python3 -c "import aiosmtpd" 2>/dev/null || missing+=(python3-aiosmtpd)
command -v openssl >/dev/null || missing+=(openssl)
if [ ${#missing[@]} -ne 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi
command -v azurite-blob >/dev/null || npm install -g --silent azurite@3.35.0 >/dev/null

mariadb -e "select 1" >/dev/null 2>&1 || service mariadb start >/dev/null
mariadb -e "CREATE DATABASE IF NOT EXISTS dbo;
    CREATE USER IF NOT EXISTS 'datasql'@'localhost' IDENTIFIED BY 'datasql';
    CREATE USER IF NOT EXISTS 'datasql'@'127.0.0.1' IDENTIFIED BY 'datasql';
    GRANT ALL ON dbo.* TO 'datasql'@'localhost';
    GRANT ALL ON dbo.* TO 'datasql'@'127.0.0.1';"
if [ "$(mariadb -N -e "select count(*) from information_schema.tables where table_schema='dbo' and table_name='W_SCRIPTS'")" = 0 ]; then
    mariadb dbo < src/Schema/W_TABLAS.sql
fi

mkdir -p "$STATE/smtp" "$STATE/sendgrid"
if [ ! -f "$STATE/server.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=data.sql.v1 CA de prueba" \
        -keyout "$STATE/ca.key" -out "$STATE/ca.pem" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$STATE/server.key" -out "$STATE/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:localhost,DNS:api.sendgrid.com,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > "$STATE/server.ext"
    openssl x509 -req -in "$STATE/server.csr" -CA "$STATE/ca.pem" -CAkey "$STATE/ca.key" -CAcreateserial -days 825 \
        -extfile "$STATE/server.ext" -out "$STATE/server.pem" 2>/dev/null
    # Confianza del sistema mas la CA de prueba (SSL_CERT_FILE)
    cat /etc/ssl/certs/ca-certificates.crt "$STATE/ca.pem" > "$STATE/ca-bundle.pem"
fi

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
start() { # puerto, comando...
    local port=$1; shift
    listening "$port" && return
    setsid "$@" >"$STATE/$port.log" 2>&1 < /dev/null &
    for _ in $(seq 50); do listening "$port" && return; sleep 0.2; done
    echo "no arranco: $*" >&2; cat "$STATE/$port.log" >&2; exit 1
}
start 10000 azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$(mktemp -d)" --silent --disableTelemetry --skipApiVersionCheck
start 25 /usr/bin/python3 stubs/smtp_receiver.py --dir "$STATE/smtp" --cert "$STATE/server.pem" --key "$STATE/server.key" \
    --user notificaciones@datasql.test --password clave-smtp-de-prueba
start 3128 /usr/bin/python3 stubs/sendgrid.py --dir "$STATE/sendgrid" --cert "$STATE/server.pem" --key "$STATE/server.key" \
    --api-key SG.clave-de-prueba
