-- SQL Server: products (connection string "SqlServer").
IF OBJECT_ID(N'dbo.products', N'U') IS NULL
CREATE TABLE dbo.products (
    id          int IDENTITY(1,1) PRIMARY KEY,
    title       nvarchar(100),
    name        nvarchar(100),
    description nvarchar(500),
    price       float,
    imgpath     nvarchar(300)
);
