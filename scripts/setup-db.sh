#!/usr/bin/env bash
# Installs MariaDB from Debian's packages when it is missing, starts it when it is not running,
# and creates the database and the user that src/ConnectionApp.Server/appsettings.json names.
set -euo pipefail

if ! command -v mariadbd >/dev/null 2>&1; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update
    apt-get install -y mariadb-server
fi

if ! mariadb-admin ping --silent >/dev/null 2>&1; then
    service mariadb start
fi

mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS connection_app CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'connection_app'@'localhost' IDENTIFIED BY 'connection_app';
GRANT ALL PRIVILEGES ON connection_app.* TO 'connection_app'@'localhost';
FLUSH PRIVILEGES;
-- a users table made before the lockout count
ALTER TABLE IF EXISTS connection_app.users ADD COLUMN IF NOT EXISTS access_failed_count INT NOT NULL DEFAULT 0;
SQL
