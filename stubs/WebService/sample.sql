-- Sample database for the web service stand-in's data folder: su postgres -c 'psql -f sample.sql'
CREATE ROLE telmeno LOGIN PASSWORD 'telmeno';
CREATE DATABASE telmeno OWNER telmeno;
\c telmeno
SET ROLE telmeno;
CREATE TABLE items (id int PRIMARY KEY, name text, descr text, parent int, modified timestamp);
INSERT INTO items VALUES (1, 'Fruit', 'All fruit', NULL, now()), (2, 'Apples', NULL, 1, now()), (3, 'Pears', 'Green', 1, NULL);
