-- SalesDB on WINHOST01.
CREATE TABLE sys.database_files (file_id INT, type INT, size INT);
INSERT INTO sys.database_files VALUES (1, 0, 12800), (2, 1, 2560);
CREATE TABLE sys.tables (name TEXT);
INSERT INTO sys.tables VALUES ('customers'), ('orders'), ('invoices');
