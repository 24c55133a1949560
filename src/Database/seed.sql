-- Reference rows the program needs. Names marked "key" go through the localizer.

-- Account 1: its ResourceType, SupplementType and EventType rows are the templates sign-up copies.
INSERT INTO public."Account" ("Id") VALUES (1);

-- Roles, ids as in the ProfileName enum (Name: key).
INSERT INTO public."Roles" ("Id", "Name", "Description") VALUES
    (1, 'profile.admin', 'Administrador'),
    (2, 'profile.owner', 'Proprietário'),
    (3, 'profile.employee', 'Funcionário');

-- Description: key.
INSERT INTO public."Languages" ("Key", "Description") VALUES
    ('pt-BR', 'language.pt-BR'),
    ('en-US', 'language.en-US');

INSERT INTO public."Menu" ("Id", "MenuFatherId", "Name", "I18n", "Icon", "Href") VALUES
    (1, NULL, 'Início', 'menu.home', 'fa fa-home', 'index.html'),
    (2, NULL, 'Rebanho', 'menu.herd', 'fa fa-paw', NULL),
    (3, 2, 'Animais', 'menu.animals', 'fa fa-list', 'animals.html'),
    (4, 2, 'Lotes', 'menu.lots', 'fa fa-object-group', 'lots.html'),
    (5, NULL, 'Configurações', 'menu.settings', 'fa fa-cog', 'settings.html');

-- One row per AnimalStatusEnum name; trading finds them by 'animalStatus.' + lower-case name (Label: key).
INSERT INTO public."AnimalStatus" ("Label", "Description", "DefaultValue", "Active") VALUES
    ('animalStatus.sold', 'Vendido', false, true),
    ('animalStatus.quarantine', 'Quarentena', false, true),
    ('animalStatus.slaughtered', 'Abatido', false, true),
    ('animalStatus.normal', 'Normal', true, true),
    ('animalStatus.sick', 'Doente', false, true),
    ('animalStatus.pregnant', 'Prenhe', false, true),
    ('animalStatus.stolen', 'Roubado', false, true),
    ('animalStatus.dead', 'Morto', false, true);

INSERT INTO public."Currency" ("Name", "Code", "Symbol", "Locale", "Mask") VALUES
    ('Real', 'BRL', 'R$', 'pt-BR', 'R$ #.##0,00'),
    ('Dolar', 'USD', 'US$', 'en-US', '$ #,##0.00');

-- A tracker model for devices to point at.
INSERT INTO public."DeviceModel" ("Name", "GPSAccuracy") VALUES ('GPS Tracker', 2.5);

INSERT INTO public."Country" ("Name", "CurrencyId", "LanguageCode", "WeightUnit")
SELECT 'Brasil', "Id", 'pt-BR', 'kg' FROM public."Currency" WHERE "Code" = 'BRL';

INSERT INTO public."State" ("Name", "CountryId")
SELECT 'São Paulo', "Id" FROM public."Country" WHERE "Name" = 'Brasil';

INSERT INTO public."City" ("Name", "StateId")
SELECT 'Campinas', "Id" FROM public."State" WHERE "Name" = 'São Paulo';

-- Account 1's templates. ResourceType.GeometryType is GeometryTypeEnum (Name: key).
INSERT INTO public."ResourceType" ("Name", "AccountId", "GeometryType", "Measurement") VALUES
    ('resourceType.waterTrough', 1, 0, 'L'),
    ('resourceType.feedTrough', 1, 0, 'kg'),
    ('resourceType.fence', 1, 1, 'm');

-- Name: key.
INSERT INTO public."SupplementType" ("Name", "AccountId") VALUES
    ('supplementType.mineral', 1),
    ('supplementType.protein', 1),
    ('supplementType.ration', 1);

-- Top-level event types, one per FatherTypeEnum value but Default (Label: key). Sign-up copies these and adds
-- the weighing and supplement types under 'eventType.handle' and 'eventType.feed', as done here for account 1.
INSERT INTO public."EventType" ("Name", "AccountId", "Default", "Label", "HistoryTypeId", "EventTypeFatherId", "FatherTypeId") VALUES
    ('Sanidade', 1, true, 'eventType.sanity', 0, NULL, 1),
    ('Vacinação', 1, true, 'eventType.vaccination', 0, NULL, 2),
    ('Alimentação', 1, true, 'eventType.feed', 0, NULL, 3),
    ('Exposição', 1, true, 'eventType.exposition', 0, NULL, 4),
    ('Manejo', 1, true, 'eventType.handle', 0, NULL, 5);

INSERT INTO public."EventType" ("Name", "AccountId", "Default", "Label", "HistoryTypeId", "EventTypeFatherId", "FatherTypeId")
SELECT 'Pesagem', 1, true, 'eventtype.weighing', 1, "Id", 0 FROM public."EventType" WHERE "Label" = 'eventType.handle' AND "AccountId" = 1;

INSERT INTO public."EventType" ("Name", "AccountId", "Default", "Label", "HistoryTypeId", "EventTypeFatherId", "FatherTypeId")
SELECT 'Suplementação', 1, true, 'eventType.supplement', 2, "Id", 0 FROM public."EventType" WHERE "Label" = 'eventType.feed' AND "AccountId" = 1;

-- Later inserts continue after the explicit ids.
SELECT setval(pg_get_serial_sequence('public."Account"', 'Id'), (SELECT MAX("Id") FROM public."Account"));
SELECT setval(pg_get_serial_sequence('public."Roles"', 'Id'), (SELECT MAX("Id") FROM public."Roles"));
SELECT setval(pg_get_serial_sequence('public."Menu"', 'Id'), (SELECT MAX("Id") FROM public."Menu"));
