-- Tables of the back end's database (SQLite), in Entity Framework 6's default names.
-- Create the database with: sqlite3 db/caller.db < db/schema.sql

CREATE TABLE IF NOT EXISTS [Agents] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] TEXT,
    [Status] INTEGER NOT NULL DEFAULT 0,
    [IsDelete] BIT NOT NULL DEFAULT 0,
    [Address_Code] INTEGER
);

CREATE TABLE IF NOT EXISTS [Clients] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [UserId] INTEGER NOT NULL DEFAULT 0,
    [PhoneNumber] TEXT,
    [NickName] TEXT,
    [Logon_Id] INTEGER
);

CREATE TABLE IF NOT EXISTS [Logons] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [LoginName] TEXT
);

CREATE TABLE IF NOT EXISTS [MessageNotifiys] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Type] INTEGER NOT NULL DEFAULT 0,
    [ClientName] TEXT,
    [ClientPhonNumber] TEXT,
    [Title] TEXT,
    [Notice] TEXT,
    [OrderCode] TEXT,
    [OrderFrom] INTEGER NOT NULL DEFAULT 0,
    [OrderId] TEXT,
    [OrderStatus] INTEGER NOT NULL DEFAULT 0,
    [ServiceTypeId] INTEGER NOT NULL DEFAULT 0,
    [ServiceTypeName] TEXT,
    [ServiceTime] DATETIME,
    [ServiceAddress] TEXT
);

CREATE TABLE IF NOT EXISTS [OperatingRecords] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [NickName] TEXT,
    [Remark] TEXT,
    [Operating] INTEGER NOT NULL DEFAULT 0,
    [CreateTime] DATETIME NOT NULL,
    [Logon_Id] INTEGER,
    [ServiceOrder_Id] INTEGER
);

CREATE TABLE IF NOT EXISTS [OrderActivityNgs] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Order_Id] INTEGER
);

CREATE TABLE IF NOT EXISTS [OrderRefundApplilcationForms] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [RefundId] INTEGER NOT NULL DEFAULT 0,
    [RefundFee] DECIMAL NOT NULL DEFAULT 0,
    [ApplicationFormsStatus] INTEGER NOT NULL DEFAULT 0,
    [CreateTime] DATETIME NOT NULL,
    [Order_Id] INTEGER
);

CREATE TABLE IF NOT EXISTS [PaymentRecords] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [PayCode] TEXT,
    [PayeeName] TEXT,
    [PayeeType] INTEGER NOT NULL DEFAULT 0,
    [Status] INTEGER NOT NULL DEFAULT 0,
    [TotalAmount] DECIMAL NOT NULL DEFAULT 0,
    [IsSuccess] BIT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS [Payments] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Mode] INTEGER NOT NULL DEFAULT 0,
    [Amount] DECIMAL NOT NULL DEFAULT 0,
    [AmountPaid] DECIMAL NOT NULL DEFAULT 0,
    [Remark] TEXT,
    [Target] INTEGER NOT NULL DEFAULT 0,
    [IsRefund] BIT NOT NULL DEFAULT 0,
    [Startus] INTEGER NOT NULL DEFAULT 0,
    [PaymentNumber] TEXT,
    [PaymentRecord_Id] INTEGER
);

CREATE TABLE IF NOT EXISTS [RegionLatLngs] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [RegionCode] INTEGER NOT NULL DEFAULT 0,
    [Lat] REAL NOT NULL DEFAULT 0,
    [Lng] REAL NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS [Regions] (
    [Code] INTEGER PRIMARY KEY,
    [Name] TEXT
);

CREATE TABLE IF NOT EXISTS [Roles] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] TEXT
);

CREATE TABLE IF NOT EXISTS [ScrambleOrders] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [OrderId] INTEGER NOT NULL DEFAULT 0,
    [CreateTime] DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS [ServiceConfigurations] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [ServiceTypeId] INTEGER NOT NULL DEFAULT 0,
    [DaysAhead] INTEGER NOT NULL DEFAULT 0,
    [WorkStart] TEXT,
    [WorkEnd] TEXT
);

CREATE TABLE IF NOT EXISTS [ServiceOrders] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [OrderCode] TEXT,
    [CreateTime] DATETIME NOT NULL,
    [ServiceStartAt] DATETIME,
    [Status] INTEGER NOT NULL DEFAULT 0,
    [Source] INTEGER NOT NULL DEFAULT 0,
    [Contact] TEXT,
    [PhoneNumber] TEXT,
    [Total] REAL NOT NULL DEFAULT 0,
    [TotalPrice] DECIMAL NOT NULL DEFAULT 0,
    [PaidAmount] DECIMAL NOT NULL DEFAULT 0,
    [IsPayOff] BIT NOT NULL DEFAULT 0,
    [IsCredit] BIT NOT NULL DEFAULT 0,
    [Remarks] TEXT,
    [ServiceAddress1_OneTime] TEXT,
    [ServiceAddress2_OneTime] TEXT,
    [ServiceAddressCode] TEXT,
    [ServiceAddressLat] TEXT,
    [ServiceAddressLng] TEXT,
    [Agent_Id] INTEGER,
    [Client_Id] INTEGER,
    [PaymentRecord_Id] INTEGER,
    [ServiceType_Id] INTEGER
);

CREATE TABLE IF NOT EXISTS [ServiceTypes] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] TEXT,
    [Price] DECIMAL NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS [TaolifeExceptionLogs] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Content] TEXT,
    [FailReason] TEXT,
    [FailStep] TEXT,
    [TaoOrderId] INTEGER NOT NULL DEFAULT 0,
    [Topic] TEXT,
    [ActionType] INTEGER NOT NULL DEFAULT 0,
    [LogUpdateTime] DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS [TaolifeOrders] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [taobao_order_id] INTEGER NOT NULL DEFAULT 0,
    [order_action_type] INTEGER NOT NULL DEFAULT 0,
    [order_status_modified_time] DATETIME NOT NULL,
    [create_order_params_phone] TEXT,
    [create_order_params_city_id] TEXT,
    [create_order_params_duration] INTEGER NOT NULL DEFAULT 0,
    [create_order_params_after_promotion_order_price] INTEGER NOT NULL DEFAULT 0,
    [create_order_params_original_order_price] INTEGER NOT NULL DEFAULT 0,
    [create_order_params_deliver_fee] INTEGER NOT NULL DEFAULT 0,
    [create_order_params_taobao_store_id] INTEGER NOT NULL DEFAULT 0,
    [create_order_params_location] TEXT,
    [create_order_params_remark] TEXT,
    [create_order_params_street] TEXT,
    [create_order_params_city] TEXT,
    [create_order_params_province] TEXT,
    [create_order_params_district] TEXT,
    [create_order_params_address] TEXT,
    [create_order_params_service_time] TEXT,
    [create_order_params_buyer_name] TEXT
);

CREATE TABLE IF NOT EXISTS [TaoLifeQuotes] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [CityCode] INTEGER NOT NULL DEFAULT 0,
    [ServiceTime] INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS [TaolifeRefundOrders] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Tid] INTEGER NOT NULL DEFAULT 0,
    [RefundId] INTEGER NOT NULL DEFAULT 0,
    [RefundFee] TEXT,
    [Status] TEXT,
    [Address] TEXT,
    [AdvanceStatus] INTEGER NOT NULL DEFAULT 0,
    [AlipayNo] TEXT,
    [BuyerNick] TEXT,
    [Attribute] TEXT,
    [CompanyName] TEXT,
    [Created] TEXT,
    [CsStatus] INTEGER NOT NULL DEFAULT 0,
    [Desc] TEXT,
    [GoodReturnTime] TEXT,
    [GoodStatus] TEXT,
    [HasGoodReturn] BIT NOT NULL DEFAULT 0,
    [Modified] TEXT,
    [Num] INTEGER NOT NULL DEFAULT 0,
    [Oid] INTEGER NOT NULL DEFAULT 0,
    [OperationContraint] TEXT,
    [OrderStatus] TEXT,
    [OuterId] TEXT,
    [Price] TEXT,
    [Payment] TEXT,
    [Reason] TEXT,
    [RefundPhase] TEXT,
    [CompleteTime] DATETIME,
    [RefundRemindTimeout_ExistTimeout] BIT,
    [RefundRemindTimeout_RemindType] INTEGER,
    [RefundRemindTimeout_Timeout] TEXT,
    [RefundVersion] INTEGER NOT NULL DEFAULT 0,
    [SellerNick] TEXT,
    [ShippingType] TEXT,
    [Sid] TEXT,
    [Sku] TEXT,
    [SkuInfo] TEXT,
    [SplitSellerFee] TEXT,
    [SplitTaobaoFee] TEXT,
    [Title] TEXT,
    [TotalFee] TEXT
);

CREATE TABLE IF NOT EXISTS [TaolifeSubOrders] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [title] TEXT,
    [discount_fee] INTEGER NOT NULL DEFAULT 0,
    [taobao_item_id] INTEGER NOT NULL DEFAULT 0,
    [price] INTEGER NOT NULL DEFAULT 0,
    [quantity] INTEGER NOT NULL DEFAULT 0,
    [taobao_sku_id] INTEGER NOT NULL DEFAULT 0,
    [after_promotion_order_price] INTEGER NOT NULL DEFAULT 0,
    [taobao_sub_order_id] INTEGER NOT NULL DEFAULT 0,
    [refund_status] INTEGER NOT NULL DEFAULT 0,
    [TaolifeOrder_Id] INTEGER
);

CREATE TABLE IF NOT EXISTS [Users] (
    [UserId] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] TEXT,
    [LoginName] TEXT,
    [RoleId] INTEGER NOT NULL DEFAULT 0
);
