USE [TimeCost]
GO
CREATE TABLE Customer (
    CustomerID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(100) NOT NULL
)
GO
CREATE TABLE Project (
    ProjectID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CustomerID int NOT NULL REFERENCES Customer (CustomerID),
    Name nvarchar(100) NOT NULL
)
GO
