INSERT INTO [dbo].[blErpItems] ([Id], [Code], [Price], [Stock]) VALUES (11, '590001', 12.00, 7);
INSERT INTO [dbo].[blErpItems] ([Id], [Code], [Price], [Stock]) VALUES (12, '590002', 20.00, 3);
GO
