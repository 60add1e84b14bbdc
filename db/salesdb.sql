-- The sales database as FenneTia reads it: closed orders (aberto = 'N') per terminal, one row an
-- item, with the customer's cpf.
CREATE DATABASE IF NOT EXISTS salesdb;
USE salesdb;

CREATE TABLE IF NOT EXISTS clientes (
	clientes_id INT AUTO_INCREMENT PRIMARY KEY,
	cpf VARCHAR(14)
);

CREATE TABLE IF NOT EXISTS orcament (
	orcament_id INT AUTO_INCREMENT PRIMARY KEY,
	numlanc INT NOT NULL,
	data DATE NOT NULL,
	hora TIME NOT NULL,
	aberto CHAR(1) NOT NULL DEFAULT 'S',
	terminal INT NOT NULL,
	clientes_id INT NULL
);

CREATE USER IF NOT EXISTS 'sales_user'@'%' IDENTIFIED BY '<db-password>';
GRANT ALL PRIVILEGES ON salesdb.* TO 'sales_user'@'%';
