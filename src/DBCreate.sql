CREATE DATABASE [{0}] ON (NAME = N'{0}_data', FILENAME = N'{1}') LOG ON (NAME = N'{0}_log', FILENAME = N'{2}')
GO
