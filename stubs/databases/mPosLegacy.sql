-- An old sample mPOS database for the SQL Server stand-in: its recorded sirPos version is below
-- the minimum that the export accepts, and it has no TTrnHdr.
CREATE TABLE TSysInfo (SirPosVersion INT, InstalledOn DATETIME);
INSERT INTO TSysInfo VALUES (1800, '2019-03-01 09:00:00');
CREATE TABLE TItem (ItemCode NVARCHAR(20), ItemName NVARCHAR(100), Price FLOAT);
INSERT INTO TItem VALUES ('NL01', 'Nasi Lemak', 7.0), ('TH01', 'Teh Tarik', 2.8);
