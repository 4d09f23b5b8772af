-- The example site's database: the start script makes App_Data/example.db from this file.
CREATE TABLE customers (id INTEGER PRIMARY KEY, name TEXT, city TEXT, joined DATETIME);
INSERT INTO customers VALUES (1, 'Ann & Co', 'Oslo', '2024-03-05 10:30:00');
INSERT INTO customers VALUES (2, 'Bob', NULL, NULL);
INSERT INTO customers VALUES (3, 'Cleo <C>', 'Paris', '2025-11-20 00:00:00');
CREATE TABLE orders (id INTEGER PRIMARY KEY, customer_id INTEGER, item TEXT, ordered DATETIME, amount REAL);
INSERT INTO orders VALUES (10, 1, 'Lamp', '2024-04-01 09:00:00', 19.5);
INSERT INTO orders VALUES (11, 1, 'Desk', '2024-05-12 14:15:00', 120.0);
INSERT INTO orders VALUES (12, 3, 'Chair', '2025-12-01 08:00:00', 45.25);
