CREATE TABLE Parameters (allowAccessOnHolidays bit, antiPassbackTime varchar(5), cardBalanceControl bit, inemConverter bit,
  isAntiPassback bit, isAntiPassbackReset bit, lanvotixConverter bit, parkingLotManager bit, toleranceEntry int, toleranceOut int,
  visitorsFirstNumber int);
CREATE TABLE Users (idUsers varchar(50) PRIMARY KEY, name varchar(100));
CREATE TABLE SystemAudit (idSystemAudit varchar(50) PRIMARY KEY, idSystemAuditType varchar(50), description varchar(500),
  idUsers varchar(50), extra varchar(500), createdAt datetime);
CREATE TABLE DevicesType (idDevicesType varchar(50) PRIMARY KEY, name varchar(100));
CREATE TABLE Devices (idDevices varchar(50) PRIMARY KEY, name varchar(100), ip varchar(50), port int, enable bit DEFAULT '1',
  type varchar(50), devicesType varchar(50), timeTrackDevicesType varchar(50), machineNumber int DEFAULT 1, supremaMode int DEFAULT 0,
  isIntegrated bit DEFAULT '0', needCardConversion bit DEFAULT '0', needSentTwoCards bit DEFAULT '0', numberToAddTwoCards int DEFAULT 0,
  isTimeDevice bit DEFAULT '0', deleteMovimentsAfterImport bit DEFAULT '0', processMoviments bit DEFAULT '1', manualClosing bit DEFAULT '0',
  parkingLotControler bit DEFAULT '0', getFingerPrints bit DEFAULT '0', getFaces bit DEFAULT '0', getPalms bit DEFAULT '0',
  isTimeZoneDevice bit DEFAULT '0', lcdMessage varchar(100), lastCommunication datetime, connected bit DEFAULT '0');
CREATE TABLE Doors (idDoors int PRIMARY KEY, idDevices varchar(50), doorNumber int, doorName varchar(100), doorMovimentType varchar(50),
  relayNumber int, relayDenyNumber int, sound varchar(200));
CREATE TABLE CommandsDevices (idCommandsDevices varchar(50) PRIMARY KEY, idDevices varchar(50), idCommandsDevicesType varchar(50),
  command varchar(4000), ack bit DEFAULT '0', createdAt datetime, closedAt datetime, success int, error varchar(500), msg varchar(4000));
CREATE TABLE MovimentsFromDevice (idDevices varchar(50), dwEnrollNumber int, dwVerifyMode int, dwInOUTMode int, dwWorkCode varchar(50),
  dwDate datetime, doorID int, tnaEvent int, eventType int, imported bit, createdAt datetime);
CREATE TABLE ParkingLots (idParkingLots varchar(50) PRIMARY KEY, maxCapacity int, actualOcupation int);
CREATE TABLE ParkingLotsPanels (idParkingLots varchar(50), idDevices varchar(50));
CREATE TABLE CommandsDevicesType (idCommandsDevicesType varchar(50) PRIMARY KEY, name varchar(100));
CREATE TABLE Employees (idEmployees varchar(50) PRIMARY KEY, number int, name varchar(100), deviceName varchar(100),
  password varchar(50), privilege int DEFAULT 0, enable bit DEFAULT '1', hasAccess bit DEFAULT '1', idGroups varchar(50), idTimeZones varchar(50));
CREATE TABLE Visitors (idVisitors varchar(50) PRIMARY KEY, number int, name varchar(100), password varchar(50), enable bit DEFAULT '1',
  idVisitorCardRequisition varchar(50), allowMasterAssociation bit DEFAULT '0');
CREATE TABLE DevicesEmployees (idDevices varchar(50), idEmployees varchar(50));
CREATE TABLE DevicesVisitors (idDevices varchar(50), idVisitors varchar(50));
CREATE TABLE Cards (idCards varchar(50) PRIMARY KEY, idEmployees varchar(50), number varchar(50), active bit DEFAULT '1', customID int DEFAULT 0,
  numberIntegration varchar(50));
CREATE TABLE EmployeesTags (idEmployeesTags varchar(50) PRIMARY KEY, idEmployees varchar(50), number varchar(50));
CREATE TABLE EmployeesDependencies (idEmployeesDependencies varchar(50) PRIMARY KEY, idEmployees varchar(50), indexNumber int, number varchar(50));
CREATE TABLE VisitorCardRequisition (idVisitorCardRequisition varchar(50) PRIMARY KEY, idVisitors varchar(50), cardNumber varchar(50),
  expireDate datetime, returned bit DEFAULT '0', credit float, debit float);
CREATE TABLE Acounts (idAcounts varchar(50) PRIMARY KEY, idVisitors varchar(50), credit float, debit float, description varchar(200),
  createdAt datetime, closed bit DEFAULT '0');
CREATE TABLE FingerPrints (idFingerPrints varchar(50) PRIMARY KEY, idEmployees varchar(50), idVisitors varchar(50), fingerIndex int,
  template varbinary(max), idFingerPrintType varchar(50));
CREATE TABLE Faces (idFaces varchar(50) PRIMARY KEY, idEmployees varchar(50), faceIndex int, template varbinary(max));
CREATE TABLE VisitorsGroups (idVisitors varchar(50), idGroups varchar(50));
CREATE TABLE TimeZones (idTimeZones varchar(50) PRIMARY KEY, numberTimeZones int, startTime varchar(5), endTime varchar(5));
CREATE TABLE Schedules (idSchedules varchar(50) PRIMARY KEY, idEmployees varchar(50), idVisitors varchar(50), idGroups varchar(50),
  idDevices varchar(50), idTimeZones varchar(50), startDate datetime, endDate datetime);
CREATE TABLE DevicesRestrictTimeZones (idDevices varchar(50), idTimeZones varchar(50));
CREATE TABLE AccessZones (idAccessZones varchar(50) PRIMARY KEY, code varchar(50), enable bit DEFAULT '1', capacity int DEFAULT 0,
  occupation int DEFAULT 0);
CREATE TABLE AccessZonesDevices (idAccessZones varchar(50), idDevices varchar(50));
CREATE TABLE EmployeesToDelete (number int);
CREATE TABLE EmployeesToReactivate (number int);
CREATE TABLE UsersToProcess (idUsersToProcess varchar(50) PRIMARY KEY, card varchar(50), code varchar(50), activeOrDisable int,
  processed bit DEFAULT '0', status varchar(200));
CREATE TABLE POSUsers (idEmployees varchar(50), number int, name varchar(100), card varchar(50));
CREATE TABLE Moviments (idMoviments varchar(50) PRIMARY KEY, idEmployees varchar(50), idVisitors varchar(50), number int,
  movimentDate datetime, idMovimentsType varchar(50), idMovimentsDirection varchar(50), idDevices varchar(50), idDoors int, infoString varchar(200));
CREATE TABLE VisitorsAssociations (idVisitors varchar(50), idVisitorsUnder varchar(50));
CREATE TABLE VisitorsPrintTickets (ticketNumber varchar(50), printDate datetime);
CREATE TABLE ParkingLotsDevices (idParkingLots varchar(50), idDevices varchar(50));
CREATE TABLE Holidays (holidayDate datetime);

INSERT INTO Parameters VALUES ('0', '00:00', '0', '0', '0', '0', '0', '0', 0, 0, 0);
INSERT INTO Users VALUES ('00000000-0000-0000-0000-000000000001', 'AccessTrackControlManager');
INSERT INTO DevicesType VALUES
('e21409ee-7079-4eea-975b-3e8f7cbb84fb', 'Generic'),
('3e16057e-8127-41f5-bf36-68511678067c', 'Anviz'),
('f15f1d09-19b7-4536-9b3f-3ff3b6377c44', 'AnvizT50'),
('c5ca345f-24d9-4779-abf0-5070045ffabb', 'AnvizUSB'),
('b6f71ad6-5ec2-4d48-9000-5c33d2c1b344', 'GPRS'),
('5a4173e3-e12c-42fb-918f-4797715f0ac6', 'Ingecom'),
('cc80f1e8-555a-4009-bc5d-039b50f8cfc2', 'Kimaldi'),
('c9fa1076-4953-4121-b5e5-0c13ec865196', 'KimaldiBiomax2'),
('efb77232-ba33-463b-8671-6e0caad40b24', 'MarkTraceNew'),
('3bff2afa-cc42-4c1e-a485-cbbb8b91fc04', 'PromagUSB'),
('9bc63ae9-efbe-4261-976b-0650caa71cde', 'Suprema2'),
('e26502a7-ef50-42c9-af6f-d56c60f7bb57', 'SupremaBioEntry'),
('52ee14e5-3de0-4dc7-b70e-27b0b88853a6', 'SupremaBioEntryW'),
('876984b2-c5da-4f25-8595-91cb95ff7780', 'SupremaBiolite'),
('afc394af-b289-4bd6-97c0-c59e42134196', 'SupremaBiostation'),
('c7dfc805-6116-4108-95ab-d6a10d118117', 'SupremaBiostation2'),
('851c91b9-5025-491d-9235-24ff114dc3b6', 'SupremaDStation'),
('771d2c23-effa-45a5-9de0-1a2181ce8c75', 'SupremaFacestation'),
('b7e351d0-f3b0-44a9-bfa4-9a7f1abcf465', 'SupremaUSB'),
('2b07218e-90a5-4d36-b87a-040b1ba76897', 'SupremaXPass'),
('762f00dd-9ac5-4fb5-aed7-313d35679641', 'SupremaXPassSlim'),
('ea5a5a69-4859-43e6-84e5-e88963105aa2', 'SupremaXStation'),
('007fe6f2-c017-47c8-ad34-827128f75e17', 'T53'),
('15eb364a-2934-4364-bd16-fcfca7149e33', 'T58'),
('50c6b670-3da0-4ac0-93cc-3a6a97775449', 'TA50'),
('85d02a01-027a-46b4-95a8-3afa510017bc', 'TimeTrackMobile'),
('9233b9c1-6263-429d-838f-8d05afa8a6d5', 'ZKBio'),
('fd097b81-53a6-4f76-ab5e-07ebbfe6d2b8', 'ZKBioRFID'),
('2e534527-28e7-476b-b0de-29707674155c', 'ZKC3'),
('cd59c534-41c3-4e95-961a-eca857230a51', 'ZKiClock'),
('f2f60eb1-5299-403c-a4b9-c65e8f47ef30', 'ZKiFace'),
('68936e4d-ae4a-4bc7-9b0e-6603ed6cdd57', 'ZKInbio'),
('a464cf6a-556b-444c-8ab9-757077c1c41a', 'ZKRFID'),
('773f3092-0b93-41db-9e60-c787bc455ac9', 'ZKUSBv10'),
('0f298ed5-b553-41ea-8c2f-2e6cd9bdabf4', 'ZKUSBv9'),
('c7e99f62-aabb-4126-a5d9-a52c5897a124', 'ZKWorkCode');
INSERT INTO CommandsDevicesType VALUES
('374230ad-acc5-4b9d-8be6-a3e42ca1b753', 'Connect'),
('5837e1d1-072c-4341-b6d9-1711d5581fd7', 'DeleteAdministrators'),
('85f07b97-c990-4c55-9e8f-959f15e27206', 'DeleteEvents'),
('76ab6cba-94a0-4089-8293-19f2cc6e439f', 'DeleteMovements'),
('0b518e3d-8744-422a-ac7a-ab349b4f1b27', 'DeleteMulticard'),
('d3e513f5-0f61-4494-8564-91e2ac53459b', 'DeleteUsers'),
('a64689a2-0e97-4702-afe0-e513f862c02f', 'Disconnect'),
('790fe5e6-005a-4792-8e85-2df0e79e3d0b', 'EnrollUsers'),
('6b0a86eb-9451-4c6d-8a3f-cb46599c61e5', 'GetMovements'),
('9a28022c-8ebc-4548-8959-f7f0fb5f8080', 'GetStatus'),
('7f50c6bb-589b-4df5-8a54-3d45eba58d52', 'GetUsers'),
('a19a3e77-8f80-4ef9-afb8-8f5f24bcf3e7', 'GrantAccess'),
('1299a214-e3ec-47b4-9b44-a603609a7ec6', 'ReadCard'),
('0f95b3fc-d897-40a1-be08-43545f12c0f4', 'ReadConfig'),
('aca6816f-e980-49cd-8c3f-563fc73e32b4', 'ReadSystemInfo'),
('caccfae9-db3e-45f7-adc2-54e9364977d7', 'SendUser'),
('9bf3de97-3ed3-49bd-8fd4-fb67edb69b14', 'SetAccessTime'),
('87827229-f92d-4401-bbfe-8eea8e768cd7', 'SetClockTime'),
('cf380720-baf8-417c-99ed-7950327c4911', 'SetDeviceSchedule'),
('49c6c3e2-73c2-4e89-9d95-3230ca88d927', 'SetEvents'),
('72e8944d-bfb6-4f2b-8799-fbb584ac4ae6', 'SetInbioData'),
('871f6816-0ec0-4524-af86-64b596d6c444', 'SetMulticard'),
('b0b03a3c-8b72-4f83-9fc2-541a5b927de1', 'SetParameters'),
('2091ff90-bbf0-413c-9d34-84d1558e4808', 'SetSchedule'),
('e41adecb-baac-42b4-9103-db096e12939a', 'SetSystemInfo'),
('af152d69-cd53-41f5-ab88-1446e8be906d', 'SetUserSchedule');
