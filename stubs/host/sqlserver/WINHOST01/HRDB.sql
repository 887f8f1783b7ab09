-- HRDB on WINHOST01.
CREATE TABLE sys.database_files (file_id INT, type INT, size INT);
INSERT INTO sys.database_files VALUES (1, 0, 6400), (2, 1, 1280);
CREATE TABLE sys.tables (name TEXT);
INSERT INTO sys.tables VALUES ('employees');
