-- Default data of the SQL Server stand-in: the ERP tables that the stock sync reads.
CREATE TABLE titles (title_id TEXT, royalty INTEGER);
INSERT INTO titles VALUES ('BU1032', 10), ('PC1035', 16), ('PS2091', NULL), ('TC7777', 12);
CREATE TABLE Art (Articulo TEXT, WMostrar INTEGER);
INSERT INTO Art VALUES ('BU1032', 1), ('PC1035', 1), ('PS2091', 1), ('MC3021', 0), ('TC7777', 1);
CREATE TABLE ArtDisponible (Articulo TEXT, Empresa TEXT, Almacen TEXT, Disponible REAL);
INSERT INTO ArtDisponible VALUES
  ('BU1032', 'AMSPS', 'AMS', 7.5), ('PC1035', 'AMSPS', 'AMS', -3), ('TC7777', 'AMSPS', 'AMS', 4),
  ('PS2091', 'AMSPS', 'GDL', 9), ('MC3021', 'AMSPS', 'AMS', 6), ('BU1032', 'OTRA', 'AMS', 2);
