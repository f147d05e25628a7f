CREATE TABLE [User] (UserName nvarchar(256), OUID int);
CREATE TABLE OUConfig (OUConfigID INTEGER PRIMARY KEY, Name nvarchar(256), Category nvarchar(256), OUID int, Data ntext, Blob image);
