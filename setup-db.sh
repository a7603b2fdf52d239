#!/usr/bin/env bash
# Installs MariaDB when missing, starts it, and creates the shop database, its user and tables.
set -e
cd "$(dirname "$0")"
if ! command -v mariadbd >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS tienda;
CREATE USER IF NOT EXISTS 'tienda'@'%' IDENTIFIED BY 'tienda';
GRANT ALL ON tienda.* TO 'tienda'@'%';
SQL
cat sql/actualiza_inventario.sql stubs/shop.sql | mariadb tienda
