-- MySQL / MariaDB: products (connection string "MySql").
CREATE TABLE IF NOT EXISTS products (
    id          int AUTO_INCREMENT PRIMARY KEY,
    title       varchar(100),
    name        varchar(100),
    description varchar(500),
    price       double,
    imgpath     varchar(300)
);
