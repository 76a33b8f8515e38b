CREATE TABLE Setting (Name nvarchar(50) NOT NULL, Value nvarchar(200) NOT NULL)
GO
INSERT INTO Setting (Name, Value) VALUES ('Owner', '[Owner]')
