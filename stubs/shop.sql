-- Stand-in for the shop's own tables (not part of this program): only the columns that the
-- stock sync reads and writes, with a few sample products. BU1032 is on two products.
DROP TABLE IF EXISTS wp_wc_product_meta_lookup, wp_postmeta;
CREATE TABLE wp_wc_product_meta_lookup (
  product_id BIGINT NOT NULL PRIMARY KEY,
  sku VARCHAR(100),
  stock_quantity DOUBLE,
  stock_status VARCHAR(100)
);
CREATE TABLE wp_postmeta (
  meta_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  post_id BIGINT NOT NULL,
  meta_key VARCHAR(255),
  meta_value LONGTEXT
);
INSERT INTO wp_wc_product_meta_lookup VALUES
  (10, 'BU1032', 1, 'instock'), (11, 'BU1032', 1, 'instock'),
  (12, 'PC1035', 1, 'instock'), (13, 'PS2091', 1, 'instock'), (14, 'MC3021', 1, 'instock');
INSERT INTO wp_postmeta (post_id, meta_key, meta_value) VALUES
  (10, '_stock', '1'), (10, '_stock_status', 'instock'), (11, '_stock', '1'), (11, '_stock_status', 'instock'),
  (12, '_stock', '1'), (12, '_stock_status', 'instock'), (13, '_stock', '1'), (13, '_stock_status', 'instock'),
  (14, '_stock', '1'), (14, '_stock_status', 'instock');
