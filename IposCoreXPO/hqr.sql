-- HQR schema: tables, view, procedures and functions follow.
ALTER DATABASE CHARACTER SET utf8mb4;

CREATE TABLE AccountantRegistrations (
  AccountantRegistrationId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  AccountantRegistrationGuid CHAR(36) NOT NULL,
  CompanyId INT NULL,
  StoreId INT NULL,
  ContactId CHAR(36) NULL,
  StoreDayCloseId CHAR(36) NULL,
  RegistrationNumber INT NOT NULL,
  RowNumber INT NOT NULL,
  Date DATETIME(3) NOT NULL,
  AccountantCause VARCHAR(255) NULL,
  AccountantCode VARCHAR(255) NULL,
  DocumentNumber VARCHAR(255) NULL,
  DocumentDate DATETIME(3) NOT NULL,
  Debit DECIMAL(19,4) NOT NULL,
  Credit DECIMAL(19,4) NOT NULL,
  DebitCreditSign CHAR(1) NOT NULL,
  ValueVatExcluded DECIMAL(19,4) NULL,
  VatCode VARCHAR(255) NULL,
  VatRate DECIMAL(19,4) NULL,
  VatValue DECIMAL(19,4) NOT NULL,
  Notes VARCHAR(255) NULL,
  CreateTime DATETIME(3) NOT NULL,
  RegistrationType CHAR(1) NOT NULL,
  TotalDocumentValue DECIMAL(19,4) NULL,
  TotalDocumentVatValue DECIMAL(19,4) NULL
);

CREATE TABLE AlternativeAddresses (
  AlternativeAddressId CHAR(36) NOT NULL PRIMARY KEY,
  Code VARCHAR(255) NULL,
  ContactId CHAR(36) NULL,
  Name VARCHAR(255) NULL,
  Email VARCHAR(255) NULL,
  StreetName VARCHAR(255) NULL,
  StreetNumber VARCHAR(255) NULL,
  ApartmentNumber VARCHAR(255) NULL,
  PostalCode VARCHAR(255) NULL,
  City VARCHAR(255) NULL,
  RegionCode VARCHAR(255) NULL,
  CountryId INT NULL,
  Tel VARCHAR(255) NULL
);

CREATE TABLE B2CPriceLists (
  B2CPriceListId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  StoreId INT NULL,
  PriceListId INT NULL,
  StartDate DATETIME(3) NOT NULL,
  EndDate DATETIME(3) NOT NULL
);

CREATE TABLE BarcodeTypes (
  BarcodeTypeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL
);

CREATE TABLE Carriers (
  CarrierId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL
);

CREATE TABLE CauseAccountantKeys (
  CauseAccountantKeyId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL
);

CREATE TABLE CauseGroups (
  CauseGroupId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  AvailableStockSign INT NOT NULL
);

CREATE TABLE Causes (
  CauseId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ExternalCode VARCHAR(255) NULL,
  CauseGroupId INT NULL
);

CREATE TABLE ColorGroups (
  ColorGroupId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL
);

CREATE TABLE Colors (
  ColorId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  ColorGroupId INT NULL
);

CREATE TABLE Companies (
  CompanyId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  ExternalCode VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  Description VARCHAR(255) NULL,
  Type INT NULL,
  VatCode VARCHAR(255) NULL,
  FiscalCode VARCHAR(255) NULL,
  Address VARCHAR(255) NULL,
  PostalCode VARCHAR(255) NULL,
  City VARCHAR(255) NULL,
  RegionCode VARCHAR(255) NULL,
  CountryId INT NULL,
  Tel VARCHAR(255) NULL,
  Fax VARCHAR(255) NULL,
  Email VARCHAR(255) NULL,
  IsInConsignment TINYINT(1) NOT NULL
);

CREATE TABLE CompanyTypes (
  CompanyTypeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL
);

CREATE TABLE ContactClusterDetails (
  ContactClusterDetailId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ContactClusterId INT NULL,
  ContactId CHAR(36) NULL,
  ContactExternalCode VARCHAR(255) NULL,
  IsEnabled TINYINT(1) NOT NULL,
  LastUpdateTime DATETIME(3) NOT NULL
);

CREATE TABLE ContactClusters (
  ContactClusterId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  Notes VARCHAR(255) NULL,
  IsActive TINYINT(1) NOT NULL
);

CREATE TABLE Contacts (
  ContactId CHAR(36) NOT NULL PRIMARY KEY,
  ExternalCode VARCHAR(255) NULL,
  NumericId INT NULL,
  IsLegalPerson TINYINT(1) NOT NULL,
  FirstName TEXT NULL,
  LastName TEXT NULL,
  Gender VARCHAR(255) NULL,
  VatCode VARCHAR(255) NULL,
  FiscalCode VARCHAR(255) NULL,
  BirthDate DATETIME(3) NULL,
  BirthCity VARCHAR(255) NULL,
  StreetName TEXT NULL,
  StreetNumber VARCHAR(255) NULL,
  ApartmentNumber VARCHAR(255) NULL,
  PostalCode VARCHAR(255) NULL,
  City TEXT NULL,
  RegionCode VARCHAR(255) NULL,
  CountryId INT NULL,
  CountryVatId INT NULL,
  Tel TEXT NULL,
  Mobile TEXT NULL,
  Fax TEXT NULL,
  Email TEXT NULL,
  Notes TEXT NULL,
  CreateStoreId INT NULL,
  OlapUserId VARCHAR(255) NULL,
  FacebookId VARCHAR(255) NULL,
  TwitterId VARCHAR(255) NULL,
  RestrictedTrafficZone TINYINT(1) NULL,
  Lift TINYINT(1) NULL,
  PublicAdministrationCode VARCHAR(255) NULL,
  PublicAdministrationActivationDate DATETIME(3) NULL,
  EIDestinationCode TEXT NULL,
  AuthMarketingNotifications TINYINT(1) NULL,
  AuthMarketingAnalysis TINYINT(1) NULL,
  AuthSensitiveData TINYINT(1) NULL,
  AuthThirdPartiesAnalysis TINYINT(1) NULL,
  PrivacySignTime DATETIME(3) NULL,
  BirthDateChild1 DATETIME(3) NULL,
  BirthDateChild2 DATETIME(3) NULL,
  BirthDateChild3 DATETIME(3) NULL,
  LastPurchaseDate DATETIME(3) NULL,
  CreateTime DATETIME(3) NOT NULL,
  LastUpdateTime DATETIME(3) NULL
);

CREATE TABLE Countries (
  CountryId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  CodeISO2 VARCHAR(255) NULL,
  CodeISO3 VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  IsUE TINYINT(1) NOT NULL,
  CurrencyId VARCHAR(255) NULL
);

CREATE TABLE CountryVats (
  CountryVatId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  VatId INT NULL,
  CountryId INT NULL,
  Rate FLOAT NOT NULL,
  FiscalPrinterDepartment INT NOT NULL
);

CREATE TABLE Currencies (
  CurrencyId VARCHAR(255) NOT NULL PRIMARY KEY
);

CREATE TABLE DeliveryDocumentDetails (
  DeliveryDocumentDetailsId CHAR(36) NOT NULL PRIMARY KEY,
  DeliveryDocumentId CHAR(36) NULL,
  RowId INT NOT NULL,
  StyleId INT NULL,
  SeasonId INT NULL,
  Quantity DECIMAL(19,4) NOT NULL,
  WorkRevealedQuantity DECIMAL(19,4) NOT NULL,
  GrossUnitValueVatExcluded DECIMAL(19,4) NOT NULL,
  Price DECIMAL(19,4) NOT NULL
);

CREATE TABLE DeliveryDocuments (
  DeliveryDocumentId CHAR(36) NOT NULL PRIMARY KEY,
  DocumentNumber INT NULL,
  ExternalCode VARCHAR(255) NULL,
  DocumentTypeId INT NOT NULL,
  StoreId INT NULL,
  DestinationStoreId INT NULL,
  CauseId INT NULL,
  CarrierId INT NULL,
  PackageCount INT NULL,
  Discount DECIMAL(19,4) NULL,
  Notes TEXT NULL,
  CreateTime DATETIME(3) NOT NULL,
  DepartDate DATETIME(3) NULL,
  CertifyTime DATETIME(3) NULL,
  ReceiveTime DATETIME(3) NULL
);

CREATE TABLE DiscountCauses (
  DiscountCauseId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL
);

CREATE TABLE EntranceGoods (
  EntranceGoodsId CHAR(36) NOT NULL PRIMARY KEY,
  StoreId INT NULL,
  DeliveryDocumentId CHAR(36) NULL,
  DocumentNumber VARCHAR(255) NULL,
  DocumentDate DATETIME(3) NOT NULL,
  EntranceNumber VARCHAR(255) NULL,
  CreateTime DATETIME(3) NOT NULL,
  CertifyTime DATETIME(3) NULL,
  ReceiveTime DATETIME(3) NULL
);

CREATE TABLE EntranceGoodsOrderDetails (
  EntranceGoodsOrderDetailId CHAR(36) NOT NULL PRIMARY KEY,
  EntranceGoodsId CHAR(36) NULL,
  RowNumber INT NOT NULL,
  StyleId INT NULL,
  SeasonId INT NULL,
  DocumentQuantity DECIMAL(19,4) NOT NULL,
  RevealedQuantity DECIMAL(19,4) NOT NULL,
  OrderCurrencyId VARCHAR(255) NULL,
  PurchaseOrderStyleId CHAR(36) NULL
);

CREATE TABLE ExportData (
  ExportDataId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ExportType VARCHAR(255) NULL,
  StoreId INT NULL,
  DocumentNumber VARCHAR(255) NULL,
  DocumentDate DATETIME(3) NULL,
  InternalKey VARCHAR(255) NULL,
  ExportKey VARCHAR(255) NULL,
  ExportTime DATETIME(3) NOT NULL
);

CREATE TABLE FidelityCards (
  ContactId CHAR(36) NOT NULL PRIMARY KEY,
  CardBarcode VARCHAR(255) NULL,
  FidelityCardTypeId INT NULL,
  ActivationStoreId INT NULL,
  ActivationTime DATETIME(3) NOT NULL,
  IsEnabled TINYINT(1) NOT NULL
);

CREATE TABLE FidelityCardTypes (
  FidelityCardTypeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(255) NULL,
  Prefix VARCHAR(255) NULL,
  VoucherGeneratorId INT NULL,
  FidelityRedemptionTypeId INT NULL
);

CREATE TABLE FidelityRedemptionRules (
  FidelityRedemptionRuleId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  FidelityRedemptionTypeId INT NULL,
  RequiredPoints INT NOT NULL,
  RedemptionValue DECIMAL(19,4) NOT NULL
);

CREATE TABLE FidelityRedemptionTypes (
  FidelityRedemptionTypeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY
);

CREATE TABLE IntegrationTimestamps (
  IntegrationTimestampId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Partner VARCHAR(255) NULL,
  EntityName VARCHAR(255) NULL,
  Timestamp DATETIME(3) NOT NULL,
  LastExecutionNumber INT NOT NULL,
  LastExecutionTime DATETIME(3) NOT NULL
);

CREATE TABLE Inventories (
  InventoryId CHAR(36) NOT NULL PRIMARY KEY,
  StoreId INT NULL,
  InventoryNumber INT NOT NULL,
  CertifyTime DATETIME(3) NULL
);

CREATE TABLE Invoices (
  InvoiceId CHAR(36) NOT NULL PRIMARY KEY,
  ReceiptId CHAR(36) NULL
);

CREATE TABLE JobResults (
  ExternalSystemJobId CHAR(36) NOT NULL PRIMARY KEY,
  PegasoOrderNumber VARCHAR(255) NULL,
  ElaboratedOn DATETIME(3) NOT NULL,
  Status VARCHAR(255) NULL,
  Error TEXT NULL,
  ReceiptHandle TEXT NULL
);

CREATE TABLE MoneyMovements (
  MoneyMovementId CHAR(36) NOT NULL PRIMARY KEY,
  StoreDayCloseId CHAR(36) NULL,
  CreateTime DATETIME(3) NOT NULL,
  CauseAccountantKeyId INT NULL,
  PosPaymentTypeId INT NULL,
  Amount DECIMAL(19,4) NOT NULL,
  Notes VARCHAR(255) NULL
);

CREATE TABLE MovementDiscounts (
  MovementDiscountId CHAR(36) NOT NULL PRIMARY KEY,
  MovementId CHAR(36) NULL,
  DiscountCauseId INT NULL,
  PromotionId INT NULL,
  DiscountValue DECIMAL(19,4) NOT NULL,
  DiscountPercentage DECIMAL(19,4) NULL
);

CREATE TABLE Movements (
  MovementId CHAR(36) NOT NULL PRIMARY KEY,
  StoreId INT NULL,
  CashRegister TINYINT UNSIGNED NOT NULL,
  Year SMALLINT NOT NULL,
  MovementNumber INT NOT NULL,
  MovementTime DATETIME(3) NOT NULL,
  SystemTime DATETIME(3) NOT NULL,
  CauseId INT NULL,
  CSO CHAR(1) NOT NULL,
  StyleId INT NULL,
  Barcode VARCHAR(255) NULL,
  Quantity DECIMAL(19,4) NOT NULL,
  CurrencyId VARCHAR(255) NULL,
  GrossUnitValueVatIncluded DECIMAL(19,4) NOT NULL,
  NetUnitValueVatIncluded DECIMAL(19,4) NOT NULL,
  NetUnitValueVatExcluded DECIMAL(19,4) NOT NULL,
  NetUnitCostVatExcluded DECIMAL(19,4) NOT NULL,
  NetRowValueVatIncluded DECIMAL(19,4) NOT NULL,
  RowDiscountValue DECIMAL(19,4) NOT NULL,
  VatId INT NULL,
  VatRate FLOAT NOT NULL,
  RelatedClientId CHAR(36) NULL,
  FidelityCardId CHAR(36) NULL,
  CashierUserId CHAR(36) NULL,
  ReceiptId CHAR(36) NULL,
  ReceiptNumber INT NOT NULL,
  ReceiptRowIndex INT NOT NULL,
  DeliveryDocumentDetailsId CHAR(36) NULL,
  EntranceGoodsDeliveryDetailId CHAR(36) NULL,
  EntranceGoodsOrderDetailId CHAR(36) NULL,
  InventoryId CHAR(36) NULL,
  Notes VARCHAR(255) NULL
);

CREATE TABLE OrderActions (
  OrderActionId CHAR(36) NOT NULL PRIMARY KEY,
  OrderId CHAR(36) NULL,
  ActionIndex INT NOT NULL,
  ActionIndexRowNumber INT NOT NULL,
  ActionType VARCHAR(255) NULL,
  ActionState INT NOT NULL,
  CreateTime DATETIME(3) NOT NULL,
  CreateUserId CHAR(36) NULL,
  Amount DECIMAL(19,4) NULL,
  VoucherValue DECIMAL(19,4) NOT NULL,
  PaymentTypeCode VARCHAR(255) NULL
);

CREATE TABLE OrderDetailDiscounts (
  OrderDiscountId CHAR(36) NOT NULL PRIMARY KEY,
  OrderDetailId CHAR(36) NULL,
  DiscountType VARCHAR(255) NULL,
  DiscountValue DECIMAL(19,4) NOT NULL,
  DiscountCauseId INT NULL
);

CREATE TABLE OrderDetails (
  OrderDetailId CHAR(36) NOT NULL PRIMARY KEY,
  OrderId CHAR(36) NULL,
  OrderDetailRowNumber INT NOT NULL,
  RowType VARCHAR(255) NULL,
  PrintType VARCHAR(255) NULL,
  OperationType VARCHAR(255) NULL,
  StyleId INT NULL,
  Barcode VARCHAR(255) NULL,
  ProductCode VARCHAR(255) NULL,
  ProductName VARCHAR(255) NULL,
  UnitOfMeasureName VARCHAR(255) NULL,
  OrderedQuantity DECIMAL(19,4) NOT NULL,
  DeliveredQuantity DECIMAL(19,4) NOT NULL,
  GrossUnitValueVatIncluded DECIMAL(19,4) NOT NULL,
  DiscountValue DECIMAL(19,4) NOT NULL,
  NetRowValueVatIncluded DECIMAL(19,4) NOT NULL,
  VatId INT NULL,
  VatRate DECIMAL(19,4) NOT NULL,
  VatValue DECIMAL(19,4) NOT NULL,
  SaleState INT NOT NULL,
  ActionIndex INT NOT NULL,
  ActionIndexRowNumber INT NOT NULL,
  Notes TEXT NULL
);

CREATE TABLE Orders (
  OrderId CHAR(36) NOT NULL PRIMARY KEY,
  OrderNumber INT NOT NULL,
  ExternalCode VARCHAR(255) NULL,
  Barcode VARCHAR(255) NULL,
  OrderTypeId INT NULL,
  CreateStoreId INT NULL,
  DeliveryStoreId INT NULL,
  CreateContactId CHAR(36) NULL,
  AlternativeAddressId CHAR(36) NULL,
  CreateUserId CHAR(36) NULL,
  CurrencyId VARCHAR(255) NULL,
  PaymentTypeId INT NULL,
  GrossValueVatIncluded DECIMAL(19,4) NULL,
  DiscountValue DECIMAL(19,4) NULL,
  NetValueVatIncluded DECIMAL(19,4) NULL,
  PosAllowAddProducts TINYINT(1) NULL,
  PosAllowModifyContact TINYINT(1) NULL,
  PosAllowApplyPromotions TINYINT(1) NULL,
  PosAllowChangePrices TINYINT(1) NULL,
  ReceivedState INT NOT NULL,
  SaleState INT NOT NULL,
  LastActionIndex INT NOT NULL,
  TrackingNumber VARCHAR(255) NULL,
  Notes TEXT NULL,
  CreateTime DATETIME(3) NOT NULL,
  ReceivedTime DATETIME(3) NULL,
  CertifyTime DATETIME(3) NULL,
  ModifyTime DATETIME(3) NULL
);

CREATE TABLE OrderTypes (
  OrderTypeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL
);

CREATE TABLE PaymentTypes (
  PaymentTypeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL
);

CREATE TABLE PosPaymentTypes (
  PosPaymentTypeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL
);

CREATE TABLE PriceLists (
  PriceListId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL
);

CREATE TABLE PriceListsDetails (
  PriceListsDetailId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  PriceListId INT NULL,
  ProductId VARCHAR(255) NULL,
  Price DECIMAL(19,4) NOT NULL,
  Discount DECIMAL(19,4) NOT NULL,
  NetPrice DECIMAL(19,4) AS (Price * (1 - Discount)) VIRTUAL,
  ModifyTime DATETIME(3) NOT NULL DEFAULT NOW(3) ON UPDATE NOW(3)
);

CREATE TABLE ProducerLines (
  ProducerLineId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  ProducerId INT NULL
);

CREATE TABLE Producers (
  ProducerId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL
);

CREATE TABLE ProductAttributes0 (
  ProductAttributeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  IsEnabled TINYINT(1) NOT NULL
);

CREATE TABLE ProductAttributes1 (
  ProductAttributeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  IsEnabled TINYINT(1) NOT NULL
);

CREATE TABLE ProductAttributes2 (
  ProductAttributeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  IsEnabled TINYINT(1) NOT NULL
);

CREATE TABLE ProductAttributes3 (
  ProductAttributeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  IsEnabled TINYINT(1) NOT NULL
);

CREATE TABLE ProductAttributes4 (
  ProductAttributeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  IsEnabled TINYINT(1) NOT NULL
);

CREATE TABLE ProductAttributes5 (
  ProductAttributeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  IsEnabled TINYINT(1) NOT NULL
);

CREATE TABLE ProductAttributes6 (
  ProductAttributeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  IsEnabled TINYINT(1) NOT NULL
);

CREATE TABLE ProductAttributes7 (
  ProductAttributeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL
);

CREATE TABLE ProductAttributes8 (
  ProductAttributeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL
);

CREATE TABLE ProductAttributes9 (
  ProductAttributeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL
);

CREATE TABLE ProductContainerDetails (
  ProductContainerDetailId CHAR(36) NOT NULL PRIMARY KEY,
  ProductContainerId CHAR(36) NULL,
  RowId INT NOT NULL,
  StyleId INT NULL,
  Quantity DECIMAL(19,4) NOT NULL
);

CREATE TABLE ProductContainers (
  ProductContainerId CHAR(36) NOT NULL PRIMARY KEY,
  ProductContainerName VARCHAR(255) NULL,
  ProductContainerTypeId INT NULL,
  StoreId INT NULL,
  DeliveryStoreId INT NULL,
  CreateTime DATETIME(3) NOT NULL,
  ModifyTime DATETIME(3) NULL
);

CREATE TABLE ProductContainerTypes (
  ProductContainerTypeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL
);

CREATE TABLE ProductFamilies (
  ProductFamilyId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  IsEnabled TINYINT(1) NOT NULL,
  IsInventoriable TINYINT(1) NOT NULL
);

CREATE TABLE ProductGroups (
  ProductGroupId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL
);

CREATE TABLE Products (
  ProductId VARCHAR(255) NOT NULL PRIMARY KEY,
  Code VARCHAR(255) NULL,
  ExternalCode VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  Description TEXT NULL,
  ProductSubfamilyId INT NULL,
  VatId INT NULL,
  SizeClassId INT NULL,
  SeasonId INT NULL,
  ProducerLineId INT NULL,
  ProductTypeId INT NULL,
  ProductGroupId INT NULL,
  Attribute1Id INT NULL,
  Attribute2Id INT NULL,
  Attribute3Id INT NULL,
  Attribute4Id INT NULL,
  Attribute5Id INT NULL,
  Attribute6Id INT NULL,
  Attribute7Id INT NULL,
  Attribute8Id INT NULL,
  Attribute9Id INT NULL,
  UnitOfMeasureId INT NULL,
  WeightInGrams DOUBLE NULL,
  VolumeInCm3 DOUBLE NULL,
  ReorderLotSizeMultiplier INT NULL,
  IsPosSaleEnabled TINYINT(1) NOT NULL,
  IsWorkOrderSaleEnabled TINYINT(1) NOT NULL,
  IsDiscountEnabled TINYINT(1) NOT NULL,
  IsEcommerceEnabled TINYINT(1) NOT NULL,
  IsManualVoucher TINYINT(1) NOT NULL,
  IsOutOfStockSaleEnabled TINYINT(1) NOT NULL,
  IsSyncEnabled TINYINT(1) NOT NULL,
  IsPriceChangeRequired TINYINT(1) NOT NULL,
  HasLotNumber TINYINT(1) NOT NULL,
  HasSerialNumber TINYINT(1) NOT NULL,
  MedicalDevice TINYINT(1) NOT NULL,
  IsNickelFree TINYINT(1) NOT NULL,
  CreateTime DATETIME(3) NOT NULL,
  ModifyTime DATETIME(3) NULL,
  DisableTime DATETIME(3) NULL
);

CREATE TABLE ProductSubfamilies (
  ProductSubfamilyId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  IsEnabled TINYINT(1) NOT NULL,
  ProductFamilyId INT NULL
);

CREATE TABLE ProductTypes (
  ProductTypeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL
);

CREATE TABLE Progressives (
  ProgressiveId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  KeyTable VARCHAR(255) NULL,
  StoreId INT NOT NULL,
  CashRegister TINYINT UNSIGNED NOT NULL,
  KeyYear INT NOT NULL,
  Counter INT NOT NULL
);

CREATE TABLE PromotionDetails (
  PromotionDetailGuid CHAR(36) NOT NULL PRIMARY KEY,
  PromotionId INT NULL,
  RowNumber INT NOT NULL,
  ProductId VARCHAR(255) NULL,
  Price DECIMAL(19,4) NOT NULL,
  Discount DECIMAL(19,4) NOT NULL,
  DiscountValue DECIMAL(19,4) NOT NULL
);

CREATE TABLE Promotions (
  PromotionId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  PromotionGuid CHAR(36) NOT NULL,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  PromotionTypeId INT NULL,
  EffectCategory VARCHAR(255) NULL,
  EffectValueStep1 DECIMAL(19,4) NULL,
  CardTypeId INT NULL,
  ContactClusterId INT NULL,
  TriggerVoucherGeneratorId INT NULL,
  StartDate DATETIME(3) NOT NULL,
  EndDate DATETIME(3) NOT NULL,
  LastUpdateTime DATETIME(3) NOT NULL
);

CREATE TABLE PromotionStores (
  PromotionStoreGuid CHAR(36) NOT NULL PRIMARY KEY,
  PromotionId INT NULL,
  StoreId INT NULL,
  StartDate DATETIME(3) NOT NULL,
  EndDate DATETIME(3) NOT NULL,
  IsEnabled TINYINT(1) NOT NULL
);

CREATE TABLE PromotionTypes (
  PromotionTypeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL
);

CREATE TABLE PurchaseOrderProducts (
  PurchaseOrderProductId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  PurchaseOrderId INT NULL,
  ProductId VARCHAR(255) NULL,
  Quantity DECIMAL(19,4) NOT NULL
);

CREATE TABLE PurchaseOrders (
  PurchaseOrderId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  PurchaseOrderGuid CHAR(36) NOT NULL,
  SupplierId INT NULL,
  DeliveryStartDate DATETIME(3) NULL,
  CreateTime DATETIME(3) NOT NULL,
  ModifyTime DATETIME(3) NOT NULL
);

CREATE TABLE PurchaseOrderStyles (
  PurchaseOrderStyleGuid CHAR(36) NOT NULL PRIMARY KEY,
  StyleId INT NULL,
  Quantity DECIMAL(19,4) NOT NULL
);

CREATE TABLE ReceiptDiscounts (
  ReceiptDiscountId CHAR(36) NOT NULL PRIMARY KEY,
  ReceiptId CHAR(36) NULL,
  DiscountValue DECIMAL(19,4) NOT NULL,
  DiscountPercentage DECIMAL(19,4) NOT NULL,
  VoucherCode VARCHAR(255) NULL
);

CREATE TABLE ReceiptPayments (
  ReceiptPaymentId CHAR(36) NOT NULL PRIMARY KEY,
  ReceiptId CHAR(36) NULL,
  PosPaymentTypeId INT NULL,
  Amount DECIMAL(19,4) NOT NULL,
  VoucherCode VARCHAR(255) NULL
);

CREATE TABLE Receipts (
  ReceiptId CHAR(36) NOT NULL PRIMARY KEY,
  StoreId INT NULL,
  CashRegister TINYINT UNSIGNED NOT NULL,
  Day DATETIME(3) NOT NULL,
  ReceiptNumber SMALLINT NOT NULL,
  ReceiptFiscalNumber INT NOT NULL,
  ReceiptType CHAR(1) NOT NULL,
  TransactionSign INT NOT NULL,
  TotalAmount DECIMAL(19,4) NOT NULL,
  DiscountValue DECIMAL(19,4) NULL,
  ContactId CHAR(36) NULL,
  FidelityCardId CHAR(36) NULL,
  GainedPoints INT NULL,
  UsedPoints INT NULL,
  CashierUserId CHAR(36) NULL,
  OrderId CHAR(36) NULL,
  InvoiceContactId CHAR(36) NULL,
  InvoiceNumber VARCHAR(255) NULL,
  InvoiceDate DATETIME(3) NULL,
  FiscalPrinterSN VARCHAR(255) NULL,
  ZReportNumber INT NULL,
  BoardingPass VARCHAR(255) NULL,
  Metadata TEXT NULL,
  Notes TEXT NULL,
  CreateTime DATETIME(3) NOT NULL,
  ReceivedTime DATETIME(3) NULL
);

CREATE TABLE Seasons (
  SeasonId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  IsEnabled TINYINT(1) NOT NULL
);

CREATE TABLE SecuritySystemUser (
  Oid CHAR(36) NOT NULL PRIMARY KEY,
  UserName VARCHAR(255) NULL,
  UserCode INT NOT NULL
);

CREATE TABLE SizeClasses (
  SizeClassId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL
);

CREATE TABLE Sizes (
  SizeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  SizeClassId INT NULL
);

CREATE TABLE StoreDayCloses (
  StoreDayCloseId CHAR(36) NOT NULL PRIMARY KEY,
  StoreId INT NULL,
  CashRegister TINYINT UNSIGNED NOT NULL,
  Day DATETIME(3) NOT NULL,
  CertifyTime DATETIME(3) NOT NULL,
  ReceivedTime DATETIME(3) NULL,
  UserId CHAR(36) NULL,
  Notes VARCHAR(255) NULL
);

CREATE TABLE StoreDayCloseVats (
  StoreDayCloseVatId CHAR(36) NOT NULL PRIMARY KEY,
  StoreDayCloseId CHAR(36) NULL,
  DocumentType CHAR(1) NOT NULL,
  VatId INT NULL,
  VatRate FLOAT NOT NULL,
  VatValue DECIMAL(19,4) NOT NULL,
  ValueVatExcluded DECIMAL(19,4) NOT NULL,
  ValueVatIncluded DECIMAL(19,4) NOT NULL
);

CREATE TABLE Stores (
  StoreId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  ExternalCode VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  Description VARCHAR(255) NULL,
  CompanyId INT NULL,
  FiscalCode VARCHAR(255) NULL,
  VatCode VARCHAR(255) NULL,
  Address VARCHAR(255) NULL,
  StreetNumber VARCHAR(255) NULL,
  ApartmentNumber VARCHAR(255) NULL,
  PostalCode VARCHAR(255) NULL,
  City VARCHAR(255) NULL,
  RegionCode VARCHAR(255) NULL,
  CountryId INT NULL,
  Tel VARCHAR(255) NULL,
  Email VARCHAR(255) NULL,
  LocationLat DECIMAL(19,4) NULL,
  LocationLong DECIMAL(19,4) NULL,
  BusinessHours VARCHAR(255) NULL,
  OpenDate DATETIME(3) NOT NULL,
  CloseDate DATETIME(3) NULL,
  CashRegisterCount INT NOT NULL,
  IsWarehouse TINYINT(1) NOT NULL,
  IsLaboratory TINYINT(1) NOT NULL,
  Notes TEXT NULL
);

CREATE TABLE StoreVisitors (
  StoreVisitorId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  StoreId INT NULL,
  Date DATETIME(3) NOT NULL,
  CountIn SMALLINT NOT NULL,
  CountOut SMALLINT NOT NULL
);

CREATE TABLE StyleBarcodes (
  Barcode VARCHAR(255) NOT NULL PRIMARY KEY,
  StyleId INT NULL,
  BarcodeTypeId INT NULL,
  IsDefault TINYINT(1) NOT NULL,
  IsEnabled TINYINT(1) NOT NULL
);

CREATE TABLE Styles (
  StyleId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  ProductId VARCHAR(255) NULL,
  ColorId INT NULL,
  SizeId INT NULL,
  AttributeId INT NOT NULL
);

CREATE TABLE UnitsOfMeasure (
  UnitOfMeasureId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL
);

CREATE TABLE Vats (
  VatId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  ExternalCode VARCHAR(255) NULL,
  Name VARCHAR(255) NULL
);

CREATE TABLE VoucherGenerators (
  VoucherGeneratorId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Code VARCHAR(255) NULL,
  Name VARCHAR(255) NULL,
  CategoryCode VARCHAR(255) NULL,
  IsEnabled TINYINT(1) NOT NULL,
  Prefix VARCHAR(255) NULL,
  ValidityDays INT NULL,
  ValidityStartDate DATETIME(3) NULL
);

CREATE TABLE VoucherMovements (
  VoucherMovementId CHAR(36) NOT NULL PRIMARY KEY,
  VoucherCode VARCHAR(255) NULL,
  StoreId INT NULL,
  CashRegister TINYINT UNSIGNED NOT NULL,
  MovementNumber INT NOT NULL,
  MovementTime DATETIME(3) NOT NULL,
  ReceiptId CHAR(36) NULL,
  ReceiptDay DATETIME(3) NOT NULL,
  ReceiptNumber INT NOT NULL,
  Value DECIMAL(19,4) NOT NULL
);

CREATE TABLE Vouchers (
  VoucherCode VARCHAR(255) NOT NULL PRIMARY KEY,
  VoucherNumber INT NOT NULL,
  VoucherGeneratorId INT NULL,
  PromotionId INT NULL,
  StoreId INT NULL,
  CashRegister TINYINT UNSIGNED NOT NULL,
  ContactId CHAR(36) NULL,
  CurrencyId VARCHAR(255) NULL,
  DiscountValue DECIMAL(19,4) NOT NULL,
  DiscountPercentage DECIMAL(19,4) NOT NULL,
  CreateTime DATETIME(3) NOT NULL,
  CreateUserId CHAR(36) NULL,
  ActivationTime DATETIME(3) NULL,
  ValidityStartDate DATETIME(3) NULL,
  ExpireDate DATETIME(3) NULL,
  DisableTime DATETIME(3) NULL
);

CREATE VIEW MovementAggregates AS
SELECT CONCAT_WS('-', m.StyleId, m.StoreId, m.Year, c.CauseGroupId) AS MovementAggregateId,
  m.StyleId, m.StoreId, m.Year, c.CauseGroupId,
  CAST(SUM(m.Quantity) AS INT) AS Quantity, MAX(m.MovementTime) AS ModifyTime
FROM Movements m JOIN Causes c ON c.CauseId = m.CauseId
GROUP BY m.StyleId, m.StoreId, m.Year, c.CauseGroupId;

CREATE VIEW StyleStockView AS
SELECT m.StyleId, m.StoreId, m.Year,
  SUM(m.Quantity * g.AvailableStockSign) AS AvailableStockQuantity, MAX(m.MovementTime) AS ModifyTime
FROM Movements m JOIN Causes c ON c.CauseId = m.CauseId JOIN CauseGroups g ON g.CauseGroupId = c.CauseGroupId
GROUP BY m.StyleId, m.StoreId, m.Year;

-- The code never writes these change times: the database stamps them unless a writer sets one.
CREATE TRIGGER ContactsInsert BEFORE INSERT ON Contacts FOR EACH ROW SET NEW.LastUpdateTime = IFNULL(NEW.LastUpdateTime, NOW(3));
CREATE TRIGGER ContactsUpdate BEFORE UPDATE ON Contacts FOR EACH ROW SET NEW.LastUpdateTime = IF(NEW.LastUpdateTime <=> OLD.LastUpdateTime, NOW(3), NEW.LastUpdateTime);
CREATE TRIGGER ProductsInsert BEFORE INSERT ON Products FOR EACH ROW SET NEW.ModifyTime = IFNULL(NEW.ModifyTime, NOW(3));
CREATE TRIGGER ProductsUpdate BEFORE UPDATE ON Products FOR EACH ROW SET NEW.ModifyTime = IF(NEW.ModifyTime <=> OLD.ModifyTime, NOW(3), NEW.ModifyTime);
CREATE TRIGGER OrdersInsert BEFORE INSERT ON Orders FOR EACH ROW SET NEW.ModifyTime = IFNULL(NEW.ModifyTime, NOW(3));
CREATE TRIGGER OrdersUpdate BEFORE UPDATE ON Orders FOR EACH ROW SET NEW.ModifyTime = IF(NEW.ModifyTime <=> OLD.ModifyTime, NOW(3), NEW.ModifyTime);

CREATE FUNCTION GETDATE() RETURNS DATETIME(3) NOT DETERMINISTIC RETURN NOW(3);

DELIMITER //

-- Advances the counter of a table, store, cash register and year (a new key starts at 1) and returns it.
CREATE PROCEDURE GetNextProgressiveAndIncrement(StoreId INT, CashRegister INT, TableName VARCHAR(255), Year INT, OUT NextProgr INT)
BEGIN
  UPDATE Progressives p SET p.Counter = p.Counter + 1
  WHERE p.KeyTable = TableName AND p.StoreId = StoreId AND p.CashRegister = CashRegister AND p.KeyYear = Year;
  IF ROW_COUNT() = 0 THEN
    INSERT INTO Progressives (KeyTable, StoreId, CashRegister, KeyYear, Counter) VALUES (TableName, StoreId, CashRegister, Year, 1);
  END IF;
  SELECT p.Counter INTO NextProgr FROM Progressives p
  WHERE p.KeyTable = TableName AND p.StoreId = StoreId AND p.CashRegister = CashRegister AND p.KeyYear = Year;
END//

-- The next product id: the Products counter written in base 36 on 4 characters.
CREATE PROCEDURE HQRProductsGetNextProductId(OUT ProductId VARCHAR(4))
BEGIN
  DECLARE vNext INT;
  CALL GetNextProgressiveAndIncrement(0, 0, 'Products', 0, vNext);
  SET ProductId = LPAD(CONV(vNext, 10, 36), 4, '0');
END//

-- The points balance of a card (its key is the contact id): gained points signed by the transaction, less used points.
CREATE PROCEDURE FidelityCardGetPoints(FidelityCardId CHAR(36))
BEGIN
  DECLARE vPoints INT;
  SELECT IFNULL(SUM(IFNULL(r.GainedPoints, 0) * r.TransactionSign - IFNULL(r.UsedPoints, 0)), 0) INTO vPoints
  FROM Receipts r WHERE r.FidelityCardId = FidelityCardId;
  SELECT vPoints AS Points;
END//

-- Gives the document its number (the explicit one, else the source store's next for the year) and date,
-- and writes the source store's stock movements of its details under the document's cause.
CREATE PROCEDURE DeliveryDocumentsCertify_1_13(DeliveryDocumentId CHAR(36), ExplicitDocumentNumber INT, ExplicitDocumentDate DATETIME(3))
BEGIN
  DECLARE vStoreId INT;
  DECLARE vTime DATETIME(3);
  DECLARE vNumber INT DEFAULT ExplicitDocumentNumber;
  SELECT d.StoreId, IFNULL(ExplicitDocumentDate, NOW(3)) INTO vStoreId, vTime
  FROM DeliveryDocuments d WHERE d.DeliveryDocumentId = DeliveryDocumentId;
  IF vNumber IS NULL THEN
    CALL GetNextProgressiveAndIncrement(vStoreId, 0, 'DeliveryDocuments', YEAR(vTime), vNumber);
  END IF;
  UPDATE DeliveryDocuments d SET d.DocumentNumber = vNumber, d.CertifyTime = vTime WHERE d.DeliveryDocumentId = DeliveryDocumentId;
  INSERT INTO Movements (MovementId, StoreId, CashRegister, Year, MovementNumber, MovementTime, SystemTime, CauseId, CSO, StyleId, Quantity,
    GrossUnitValueVatIncluded, NetUnitValueVatIncluded, NetUnitValueVatExcluded, NetUnitCostVatExcluded, NetRowValueVatIncluded,
    RowDiscountValue, VatRate, ReceiptNumber, ReceiptRowIndex, DeliveryDocumentDetailsId)
  SELECT UUID(), d.StoreId, 0, YEAR(vTime), 0, vTime, NOW(3), d.CauseId, 'O', dd.StyleId, dd.Quantity,
    dd.Price, dd.Price, dd.GrossUnitValueVatExcluded, dd.GrossUnitValueVatExcluded, dd.Price * dd.Quantity,
    0, 0, 0, dd.RowId, dd.DeliveryDocumentDetailsId
  FROM DeliveryDocuments d JOIN DeliveryDocumentDetails dd ON dd.DeliveryDocumentId = d.DeliveryDocumentId
  WHERE d.DeliveryDocumentId = DeliveryDocumentId;
END//

-- For a destination of another company: its purchase of the certified goods, the source movements mirrored
-- into the destination store (negated quantity under the same cause) at the detail prices.
CREATE PROCEDURE DeliveryDocumentsCreateFictiveSupplierPurchaseMovements(DeliveryDocumentId CHAR(36))
BEGIN
  INSERT INTO Movements (MovementId, StoreId, CashRegister, Year, MovementNumber, MovementTime, SystemTime, CauseId, CSO, StyleId, Quantity,
    GrossUnitValueVatIncluded, NetUnitValueVatIncluded, NetUnitValueVatExcluded, NetUnitCostVatExcluded, NetRowValueVatIncluded,
    RowDiscountValue, VatRate, ReceiptNumber, ReceiptRowIndex, DeliveryDocumentDetailsId)
  SELECT UUID(), d.DestinationStoreId, 0, YEAR(d.CertifyTime), 0, d.CertifyTime, NOW(3), d.CauseId, 'S', dd.StyleId, -dd.Quantity,
    dd.Price, dd.Price, dd.GrossUnitValueVatExcluded, dd.GrossUnitValueVatExcluded, dd.Price * dd.Quantity,
    0, 0, 0, dd.RowId, dd.DeliveryDocumentDetailsId
  FROM DeliveryDocuments d JOIN DeliveryDocumentDetails dd ON dd.DeliveryDocumentId = d.DeliveryDocumentId
  WHERE d.DeliveryDocumentId = DeliveryDocumentId;
END//

-- Registers each store day close from FromDate on that has no registration yet, as two balanced registrations:
-- COR (E takings, G revenue, V VAT per rate) from its VAT lines and INC (F per money movement, H total) from its money movements.
CREATE PROCEDURE AccountantRegisterFiscalDay(FromDate DATETIME(3))
BEGIN
  DECLARE vId CHAR(36);
  DECLARE vNumber INT;
  DECLARE vDone INT DEFAULT 0;
  DECLARE c CURSOR FOR SELECT s.StoreDayCloseId FROM StoreDayCloses s
    WHERE s.Day >= FromDate AND NOT EXISTS (SELECT 1 FROM AccountantRegistrations a WHERE a.StoreDayCloseId = s.StoreDayCloseId)
    ORDER BY s.Day, s.StoreId, s.CashRegister;
  DECLARE CONTINUE HANDLER FOR NOT FOUND SET vDone = 1;
  SELECT IFNULL(MAX(a.RegistrationNumber), 0) INTO vNumber FROM AccountantRegistrations a;
  OPEN c;
  days: LOOP
    FETCH c INTO vId;
    IF vDone THEN LEAVE days; END IF;
    INSERT INTO AccountantRegistrations (AccountantRegistrationGuid, CompanyId, StoreId, StoreDayCloseId, RegistrationNumber, RowNumber,
      Date, AccountantCause, AccountantCode, DocumentNumber, DocumentDate, Debit, Credit, DebitCreditSign, ValueVatExcluded,
      VatCode, VatRate, VatValue, Notes, CreateTime, RegistrationType)
    SELECT UUID(), st.CompanyId, s.StoreId, s.StoreDayCloseId, vNumber + 1 + r.Doc, r.RowNumber,
      DATE(s.Day), IF(r.Doc = 0, 'COR', 'INC'), r.AccountantCode, s.Notes, DATE(s.Day), r.Debit, r.Credit, IF(r.Debit <> 0, 'D', 'A'), r.Excluded,
      r.VatCode, r.VatRate, r.VatValue, CONCAT(IF(r.Doc = 0, 'COR ', 'INC '), st.Code, ' ', DATE(s.Day)), NOW(3), r.Type
    FROM StoreDayCloses s JOIN Stores st ON st.StoreId = s.StoreId JOIN (
      SELECT 0 AS Doc, 1 AS RowNumber, 'E' AS Type, NULL AS AccountantCode, SUM(v.ValueVatIncluded) AS Debit, 0 AS Credit,
        SUM(v.ValueVatExcluded) AS Excluded, '' AS VatCode, NULL AS VatRate, SUM(v.VatValue) AS VatValue
      FROM StoreDayCloseVats v WHERE v.StoreDayCloseId = vId HAVING COUNT(*) > 0
      UNION ALL
      SELECT 0, 2, 'G', NULL, 0, SUM(v.ValueVatExcluded), SUM(v.ValueVatExcluded), '', NULL, 0
      FROM StoreDayCloseVats v WHERE v.StoreDayCloseId = vId HAVING COUNT(*) > 0
      UNION ALL
      SELECT 0, 2 + ROW_NUMBER() OVER (ORDER BY x.Code), 'V', x.Code, 0, v.VatValue, v.ValueVatExcluded, x.Code, v.VatRate, v.VatValue
      FROM StoreDayCloseVats v JOIN Vats x ON x.VatId = v.VatId WHERE v.StoreDayCloseId = vId
      UNION ALL
      SELECT 1, ROW_NUMBER() OVER (ORDER BY k.Code), 'F', k.Code, m.Amount, 0, m.Amount, '', NULL, 0
      FROM MoneyMovements m JOIN CauseAccountantKeys k ON k.CauseAccountantKeyId = m.CauseAccountantKeyId WHERE m.StoreDayCloseId = vId
      UNION ALL
      SELECT 1, COUNT(*) + 1, 'H', NULL, 0, SUM(m.Amount), SUM(m.Amount), '', NULL, 0
      FROM MoneyMovements m JOIN CauseAccountantKeys k ON k.CauseAccountantKeyId = m.CauseAccountantKeyId WHERE m.StoreDayCloseId = vId HAVING COUNT(*) > 0
    ) r
    WHERE s.StoreDayCloseId = vId;
    SET vNumber = vNumber + 2;
  END LOOP;
  CLOSE c;
END//

DELIMITER ;
