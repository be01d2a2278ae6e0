-- blLib database schema for SQL Server. blErpItems stands for the ERP's items; a site replaces
-- it with a view over its ERP with the same columns.
CREATE TABLE [dbo].[blLogs] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Category] nvarchar(100) NULL,
    [Description] nvarchar(max) NULL,
    [TS] datetime NULL
)
GO
CREATE TABLE [dbo].[blSync] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Type] nvarchar(50) NULL,
    [Status] int NOT NULL,
    [Start] datetime NULL,
    [Stop] datetime NULL
)
GO
CREATE TABLE [dbo].[blJurnalList] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [log_id] int NOT NULL UNIQUE,
    [log_type] int NOT NULL,
    [order_id] int NOT NULL,
    [object_id] int NOT NULL,
    [date] int NOT NULL,
    [state] int NOT NULL,
    [TS] datetime NULL
)
GO
CREATE TABLE [dbo].[blOrders] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [order_id] int NOT NULL,
    [shop_order_id] int NULL,
    [external_order_id] nvarchar(100) NULL,
    [order_source] nvarchar(50) NULL,
    [order_source_id] int NULL,
    [order_source_info] nvarchar(200) NULL,
    [order_status_id] int NULL,
    [date_add] int NULL,
    [date_confirmed] int NULL,
    [date_in_status] int NULL,
    [confirmed] bit NULL,
    [user_login] nvarchar(100) NULL,
    [currency] nvarchar(10) NULL,
    [payment_method] nvarchar(100) NULL,
    [payment_method_cod] bit NULL,
    [payment_done] float NULL,
    [user_comments] nvarchar(max) NULL,
    [admin_comments] nvarchar(max) NULL,
    [email] nvarchar(150) NULL,
    [phone] nvarchar(100) NULL,
    [delivery_method] nvarchar(100) NULL,
    [delivery_price] float NULL,
    [delivery_package_module] nvarchar(100) NULL,
    [delivery_package_nr] nvarchar(100) NULL,
    [delivery_fullname] nvarchar(200) NULL,
    [delivery_company] nvarchar(200) NULL,
    [delivery_address] nvarchar(200) NULL,
    [delivery_postcode] nvarchar(20) NULL,
    [delivery_city] nvarchar(100) NULL,
    [delivery_country] nvarchar(50) NULL,
    [delivery_country_code] nvarchar(10) NULL,
    [delivery_point_id] nvarchar(50) NULL,
    [delivery_point_name] nvarchar(200) NULL,
    [delivery_point_address] nvarchar(200) NULL,
    [delivery_point_postcode] nvarchar(20) NULL,
    [delivery_point_city] nvarchar(100) NULL,
    [invoice_fullname] nvarchar(200) NULL,
    [invoice_company] nvarchar(200) NULL,
    [invoice_nip] nvarchar(50) NULL,
    [invoice_address] nvarchar(200) NULL,
    [invoice_postcode] nvarchar(20) NULL,
    [invoice_city] nvarchar(100) NULL,
    [invoice_country] nvarchar(50) NULL,
    [invoice_country_code] nvarchar(10) NULL,
    [want_invoice] bit NULL,
    [extra_field_1] nvarchar(max) NULL,
    [extra_field_2] nvarchar(max) NULL,
    [order_page] nvarchar(max) NULL,
    [pick_state] int NULL,
    [pack_state] int NULL,
    [ErpId] int NULL,
    [SyncId] int NULL,
    [TS] datetime NULL
)
GO
CREATE TABLE [dbo].[blOrdersProducts] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [storage] nvarchar(50) NULL,
    [storage_id] int NULL,
    [order_product_id] int NULL,
    [product_id] nvarchar(50) NULL,
    [variant_id] nvarchar(50) NULL,
    [name] nvarchar(max) NULL,
    [sku] nvarchar(100) NULL,
    [ean] nvarchar(50) NULL,
    [auction_id] nvarchar(50) NULL,
    [attributes] nvarchar(max) NULL,
    [price_brutto] decimal(18,2) NULL,
    [tax_rate] varchar(20) NULL,
    [quantity] decimal(18,3) NULL,
    [weight] varchar(20) NULL,
    [ErpIdent] int NULL,
    [OrderId] int NULL
)
GO
CREATE TABLE [dbo].[blInvoices] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [invoice_id] int NOT NULL UNIQUE,
    [order_id] int NULL,
    [series_id] int NULL,
    [type] nvarchar(50) NULL,
    [number] nvarchar(100) NULL,
    [sub_id] int NULL,
    [month] int NULL,
    [year] int NULL,
    [postfix] nvarchar(50) NULL,
    [date_add] int NULL,
    [date_sell] int NULL,
    [date_pay_to] int NULL,
    [currency] nvarchar(10) NULL,
    [total_price_brutto] decimal(18,2) NULL,
    [total_price_netto] decimal(18,2) NULL,
    [payment] nvarchar(100) NULL,
    [additional_info] nvarchar(max) NULL,
    [correcting_to_invoice_id] int NULL,
    [correcting_reason] nvarchar(max) NULL,
    [correcting_items] bit NULL,
    [correcting_data] bit NULL,
    [external_invoice_number] nvarchar(100) NULL,
    [exchange_currency] nvarchar(10) NULL,
    [exchange_rate] nvarchar(50) NULL,
    [exchange_date] nvarchar(50) NULL,
    [exchange_info] nvarchar(max) NULL,
    [external_id] nvarchar(100) NULL,
    [invoice_fullname] nvarchar(200) NULL,
    [invoice_company] nvarchar(200) NULL,
    [invoice_nip] nvarchar(50) NULL,
    [invoice_address] nvarchar(200) NULL,
    [invoice_city] nvarchar(100) NULL,
    [invoice_postcode] nvarchar(20) NULL,
    [invoice_country] nvarchar(50) NULL,
    [invoice_country_code] nvarchar(10) NULL,
    [items] nvarchar(max) NULL,
    [ErpId] int NULL,
    [SyncId] int NULL,
    [TS] datetime NULL
)
GO
CREATE TABLE [dbo].[blPackages] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [order_id] int NOT NULL,
    [OrderDbId] int NOT NULL,
    [package_id] int NOT NULL,
    [courier_package_nr] nvarchar(100) NULL,
    [courier_code] nvarchar(50) NULL,
    [courier_inner_number] nvarchar(100) NULL,
    [courier_other_name] nvarchar(100) NULL,
    [tracking_delivery_days] int NULL,
    [tracking_status] int NULL,
    [tracking_status_date] int NULL,
    [Status] int NOT NULL,
    [LabelPath] nvarchar(500) NULL
)
GO
CREATE TABLE [dbo].[blProducts] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ProductId] int NOT NULL,
    [ErpItemId] int NOT NULL,
    [Price] decimal(18,2) NULL,
    [Stock] decimal(18,3) NULL
)
GO
CREATE TABLE [dbo].[blErpItems] (
    [Id] int NOT NULL PRIMARY KEY,
    [Code] nvarchar(50) NULL,
    [Price] decimal(18,2) NULL,
    [Stock] decimal(18,3) NULL
)
GO
CREATE PROCEDURE [dbo].[bl_SyncStart] @Type nvarchar(50)
AS
BEGIN
    INSERT INTO [dbo].[blSync] ([Type], [Status], [Start]) VALUES (@Type, 1, CURRENT_TIMESTAMP);
    SELECT SCOPE_IDENTITY();
END
GO
CREATE PROCEDURE [dbo].[blAddProduct] @ProductId int, @ErpItemId int, @Price decimal(18,2), @Stock decimal(18,3)
AS
BEGIN
    INSERT INTO [dbo].[blProducts] ([ProductId], [ErpItemId], [Price], [Stock]) VALUES (@ProductId, @ErpItemId, @Price, @Stock);
END
GO
