-- Tablas que lee data.sql.v1: consultas guardadas, formatos de correo y archivos.
-- En la forma mas simple que aceptan SQL Server (esquema dbo) y MariaDB (base de datos dbo).
CREATE TABLE W_SCRIPTS (
    C_SCRIPT VARCHAR(100) NOT NULL PRIMARY KEY,
    NOM_SCRIPT VARCHAR(200) NULL,
    CADENA_SCRIPT TEXT NULL
);

CREATE TABLE W_FORMATOS (
    CODIGO VARCHAR(100) NOT NULL PRIMARY KEY,
    DESCRIPCION VARCHAR(500) NULL,
    CONTENIDO TEXT NULL
);

-- ARCHIVO: VARBINARY(8000) es el binario mas grande que aceptan ambos; los archivos mayores van en PATH_LOCAL o URL_BLOB.
CREATE TABLE W_ARCHIVO (
    C_ARCHIVO VARCHAR(100) NOT NULL PRIMARY KEY,
    NOMBRE_ARCHIVO VARCHAR(255) NULL,
    PATH_LOCAL VARCHAR(500) NULL,
    ARCHIVO VARBINARY(8000) NULL,
    URL_BLOB VARCHAR(500) NULL
);
