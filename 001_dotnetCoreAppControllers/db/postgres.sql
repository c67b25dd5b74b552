-- PostgreSQL: employees and companies (connection string "Postgres").
CREATE TABLE IF NOT EXISTS employee (
    id      integer PRIMARY KEY,
    name    varchar(100),
    age     integer,
    address varchar(200),
    salary  double precision
);

-- CreateANDInsertCompanyData creates this table too when it is absent, and fills it.
CREATE TABLE IF NOT EXISTS company (
    id      integer PRIMARY KEY,
    name    varchar(100) NOT NULL,
    address varchar(200)
);
