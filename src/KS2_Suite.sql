-- Tables and columns that KS2_Suite.cs reads and writes (SQL Server).
CREATE TABLE KS2_Suite (
    SuiteID varchar(50) NOT NULL PRIMARY KEY,
    SuiteName nvarchar(100) NULL,
    StockQuantity int NULL
)

CREATE TABLE KS2_SuiteGoods (
    ID uniqueidentifier NOT NULL PRIMARY KEY,
    SuiteID varchar(50) NOT NULL,
    Barcode varchar(50) NULL,
    Quantity int NULL,
    Amount decimal(18, 2) NULL
)

CREATE TABLE KS2_SuiteOnlineUpdateStock (
    KSCustomer_ID varchar(50) NOT NULL,
    SuiteID varchar(50) NOT NULL,
    StockQuantity int NULL,
    UpdateQuantity int NULL,
    UpdateScale decimal(18, 2) NULL
)

CREATE TABLE KS2_Customer (
    KSCustomer_ID varchar(50) NOT NULL PRIMARY KEY,
    SellerNo varchar(50) NULL,
    Status int NULL
)

CREATE TABLE Goods (
    Goods_No varchar(50) NOT NULL PRIMARY KEY,
    Goods_name nvarchar(100) NULL
)

CREATE TABLE Color (
    ColorID varchar(20) NOT NULL PRIMARY KEY,
    Color nvarchar(50) NULL
)

CREATE TABLE BarCode (
    BarCode varchar(50) NOT NULL PRIMARY KEY,
    Goods_No varchar(50) NULL,
    ColorID varchar(20) NULL,
    Long varchar(20) NULL,
    Size varchar(20) NULL
)
GO

-- One row per goods and colour.
CREATE VIEW vGoodsColor AS
SELECT DISTINCT B.Goods_No, B.ColorID, C.Color
FROM BarCode B
INNER JOIN Color C ON C.ColorID = B.ColorID
GO
