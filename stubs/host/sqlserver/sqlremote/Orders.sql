-- Orders on sqlremote.
CREATE TABLE sys.database_files (file_id INT, type INT, size INT);
INSERT INTO sys.database_files VALUES (1, 0, 25600), (2, 1, 6400);
CREATE TABLE sys.tables (name TEXT);
INSERT INTO sys.tables VALUES ('orders'), ('order_lines');
