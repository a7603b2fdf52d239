-- Staging table of the stock sync: one row per article read from the ERP.
CREATE TABLE IF NOT EXISTS actualiza_inventario (
  sku VARCHAR(100) NOT NULL,
  cantidad DOUBLE NOT NULL
);
