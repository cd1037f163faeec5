-- Sample legacy mPOS database for the SQL Server stand-in (stubs/sqlserver.py).
-- One or two master tables per import section, the sales-history tables, and the sirPos
-- version record. Dates are DATETIME so that the stand-in returns them as SQL Server does.
CREATE TABLE TSysInfo (SirPosVersion INT, InstalledOn DATETIME);
INSERT INTO TSysInfo VALUES (2350, '2025-06-01 09:00:00');

CREATE TABLE TCompany (CompanyCode NVARCHAR(10), CompanyName NVARCHAR(100), Address NVARCHAR(200));
INSERT INTO TCompany VALUES ('C01', 'Kedai Makan Sample', '12 Jalan Contoh');
CREATE TABLE TDocName (DocCode NVARCHAR(10), Caption NVARCHAR(50));
INSERT INTO TDocName VALUES ('INV', 'Invoice'), ('RCP', 'Receipt');
CREATE TABLE TTax (TaxCode NVARCHAR(10), Rate FLOAT);
INSERT INTO TTax VALUES ('SST6', 6.0), ('ZR', 0.0);
CREATE TABLE TPayType (PayCode NVARCHAR(10), Description NVARCHAR(50));
INSERT INTO TPayType VALUES ('CASH', 'Cash'), ('CARD', 'Credit card'), ('QR', 'QR pay');
CREATE TABLE TDiscount (DiscCode NVARCHAR(10), DiscPercent FLOAT);
INSERT INTO TDiscount VALUES ('STAFF', 10.0), ('VIP', 15.0);
CREATE TABLE TTable (TableNo NVARCHAR(10), PosX INT, PosY INT, Seats INT);
INSERT INTO TTable VALUES ('T1', 100, 80, 4), ('T2', 300, 80, 4), ('T3', 500, 80, 2);
CREATE TABLE TKitchen (KitchenCode NVARCHAR(10), PrinterName NVARCHAR(50));
INSERT INTO TKitchen VALUES ('HOT', 'Kitchen printer 1'), ('BAR', 'Bar printer');
CREATE TABLE TStaff (StaffCode NVARCHAR(10), StaffName NVARCHAR(50));
INSERT INTO TStaff VALUES ('S01', 'Aminah'), ('S02', 'Ravi');
CREATE TABLE TMember (MemberNo NVARCHAR(20), MemberName NVARCHAR(50), Points INT);
INSERT INTO TMember VALUES ('M0001', 'Tan Wei', 120), ('M0002', 'Siti', 45);
CREATE TABLE TCustSpr (Code NVARCHAR(10), Name NVARCHAR(50), IsSupplier BIT);
INSERT INTO TCustSpr VALUES ('CU01', 'Walk-in customer', 0), ('SU01', 'Fresh Veg Supply', 1);
CREATE TABLE TCategory (CatCode NVARCHAR(10), CatName NVARCHAR(50));
INSERT INTO TCategory VALUES ('FOOD', 'Food'), ('DRINK', 'Drinks');
CREATE TABLE TItem (ItemCode NVARCHAR(20), ItemName NVARCHAR(100), CatCode NVARCHAR(10), Uom NVARCHAR(10), Price FLOAT);
INSERT INTO TItem VALUES ('NL01', 'Nasi Lemak', 'FOOD', 'PLATE', 8.5), ('MG01', 'Mee Goreng', 'FOOD', 'PLATE', 9.0), ('TH01', 'Teh Tarik', 'DRINK', 'CUP', 3.2);

CREATE TABLE TTrnHdr (TrnNo NVARCHAR(20), TrnDate DATETIME, TableNo NVARCHAR(10), Total FLOAT);
INSERT INTO TTrnHdr VALUES ('B0001', '2025-11-20 12:10:00', 'T1', 17.5), ('B0002', '2025-12-05 13:00:00', 'T2', 12.2),
    ('B0003', '2026-01-10 19:30:00', 'T3', 9.0), ('B0004', '2026-02-02 08:45:00', 'T1', 11.7);
CREATE TABLE TTrnDtl (TrnNo NVARCHAR(20), TrnDate DATETIME, ItemCode NVARCHAR(20), Qty INT, Amount FLOAT);
INSERT INTO TTrnDtl VALUES ('B0001', '2025-11-20 12:10:00', 'NL01', 1, 8.5), ('B0001', '2025-11-20 12:10:00', 'MG01', 1, 9.0),
    ('B0002', '2025-12-05 13:00:00', 'MG01', 1, 9.0), ('B0002', '2025-12-05 13:00:00', 'TH01', 1, 3.2),
    ('B0003', '2026-01-10 19:30:00', 'MG01', 1, 9.0), ('B0004', '2026-02-02 08:45:00', 'NL01', 1, 8.5), ('B0004', '2026-02-02 08:45:00', 'TH01', 1, 3.2);
CREATE TABLE TTrnPay (TrnNo NVARCHAR(20), TrnDate DATETIME, PayCode NVARCHAR(10), Amount FLOAT);
INSERT INTO TTrnPay VALUES ('B0001', '2025-11-20 12:10:00', 'CASH', 17.5), ('B0002', '2025-12-05 13:00:00', 'CARD', 12.2),
    ('B0003', '2026-01-10 19:30:00', 'QR', 9.0), ('B0004', '2026-02-02 08:45:00', 'CASH', 11.7);
CREATE TABLE TPointHis (MemberNo NVARCHAR(20), TrnDate DATETIME, Points INT);
INSERT INTO TPointHis VALUES ('M0001', '2025-11-20 12:10:00', 17), ('M0002', '2026-01-10 19:30:00', 9);
CREATE TABLE TStkHdr (DocNo NVARCHAR(20), DocDate DATETIME, DocType NVARCHAR(10));
INSERT INTO TStkHdr VALUES ('ADJ001', '2025-10-31 18:00:00', 'ADJ'), ('ADJ002', '2026-01-31 18:00:00', 'ADJ');
CREATE TABLE TPurHdr (DocNo NVARCHAR(20), DocDate DATETIME, SupplierCode NVARCHAR(10), Total FLOAT);
INSERT INTO TPurHdr VALUES ('PO001', '2025-11-01 10:00:00', 'SU01', 250.0), ('PO002', '2026-01-15 10:00:00', 'SU01', 180.0);
CREATE TABLE TEInvoice (TrnNo NVARCHAR(20), SubmitDate DATETIME, Uuid NVARCHAR(40));
INSERT INTO TEInvoice VALUES ('B0002', '2025-12-05 13:05:00', 'EINV-0002'), ('B0004', '2026-02-02 08:50:00', 'EINV-0004');
