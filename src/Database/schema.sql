CREATE EXTENSION IF NOT EXISTS postgis;

CREATE TABLE public."Account" (
    "Id" bigserial PRIMARY KEY,
    "OwnerId" bigint
);

CREATE TABLE public."Address" (
    "Id" bigserial PRIMARY KEY,
    "Street" text,
    "Number" integer,
    "CityId" bigint,
    "Complement" text,
    "Active" boolean DEFAULT true
);

-- Device readings stored as received: every value is bound as text.
CREATE TABLE public."AIGSG" (
    "Id" bigserial PRIMARY KEY,
    "PropertyCode" text,
    "SerialNumber" text,
    "DateTime" text,
    "Geolocation" text
);

CREATE TABLE public."Animal" (
    "Id" bigserial PRIMARY KEY,
    "MotherId" bigint,
    "FatherId" bigint,
    "PropertyId" bigint,
    "NickName" text,
    "Code" text,
    "DateBirth" timestamp,
    "DateWeaning" timestamp,
    "DateCastrate" timestamp,
    "Gender" integer,
    "ClassificationId" bigint,
    "SubSpeciesId" bigint,
    "PelageId" bigint,
    "AnimalStatusId" bigint,
    "DeviceId" bigint,
    "DeviceCode" text,
    "Origin" integer,
    "Weight" double precision,
    "LotId" bigint,
    "Specie" text,
    "Active" boolean DEFAULT true
);

CREATE TABLE public."AnimalStatus" (
    "Id" bigserial PRIMARY KEY,
    "Description" text,
    "Label" text,
    "DefaultValue" boolean DEFAULT false,
    "Active" boolean DEFAULT true
);

CREATE TABLE public."Area" (
    "Id" bigserial PRIMARY KEY,
    "AreaFatherId" bigint,
    "LevelBase" boolean,
    "Name" text,
    "PropertyId" bigint,
    "GeoreferencingId" bigint
);

CREATE TABLE public.audit_log (
    id bigserial PRIMARY KEY,
    created_on timestamp,
    property_id bigint,
    user_id bigint,
    target_type text,
    target_id bigint,
    action text
);

CREATE TABLE public."City" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "StateId" bigint
);

CREATE TABLE public."Classification" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "Label" text,
    "Gender" integer,
    "ClassificationTypeId" bigint,
    "Active" boolean DEFAULT true
);

CREATE TABLE public."ClassificationType" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "Active" boolean DEFAULT true,
    "AccountId" bigint
);

CREATE TABLE public."Country" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "LanguageCode" text,
    "WeightUnit" text,
    "CurrencyId" bigint
);

CREATE TABLE public."Currency" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "Code" text,
    "Symbol" text,
    "Mask" text,
    "Locale" text
);

CREATE TABLE public."CustomerSupplier" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "Email" text,
    "Classification" integer,
    "BusinessType" integer,
    "AccountId" bigint,
    "AddressId" bigint,
    "Active" boolean DEFAULT true
);

CREATE TABLE public."Device" (
    "Id" bigserial PRIMARY KEY,
    "Code" text,
    "DeviceModelId" bigint,
    "PropertyId" bigint,
    "CreationDate" timestamp DEFAULT now(),
    "Updated" timestamp,
    "Active" boolean DEFAULT true
);

CREATE TABLE public."DeviceAlertPermissions" (
    "DeviceId" bigint PRIMARY KEY,
    "BatteryAlert" boolean,
    "AnimalOutAreaAlert" boolean,
    "AnimalOutPropertyAlert" boolean,
    "AnomalyOnDeviceAlert" boolean,
    "DeviceResetAlert" boolean,
    "FallenDeviceAlert" boolean
);

CREATE TABLE public."DeviceModel" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "GPSAccuracy" double precision
);

-- "Active" is bit(1): the code binds it as NpgsqlDbType.Bit and compares with 1::bit.
CREATE TABLE public."Drug" (
    "Id" bigserial PRIMARY KEY,
    "Active" bit(1),
    "Shortage" integer,
    "AccountId" bigint,
    "Name" text,
    "Dosage" text,
    "Immunization" integer
);

CREATE TABLE public."DrugClassification" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "Active" bit(1)
);

CREATE TABLE public."DrugClassificationDrug" (
    "DrugId" bigint,
    "DrugClassificationId" bigint
);

CREATE TABLE public."Environment" (
    "Id" bigserial PRIMARY KEY
);

CREATE TABLE public."ErroMobile" (
    "Id" bigserial PRIMARY KEY,
    "Message" text,
    "Username" text,
    "TypeExceptionEnum" integer,
    "Date" timestamp,
    "Class" text,
    "Method" text
);

CREATE TABLE public."Event" (
    "Id" bigserial PRIMARY KEY,
    "EventTypeId" bigint,
    "OwnerId" bigint,
    "Description" text,
    "StartDate" timestamp,
    "EndDate" timestamp,
    "InputTypeId" integer,
    "LotId" bigint,
    "AnimalId" bigint,
    "PropertyId" bigint,
    "Active" boolean DEFAULT true
);

CREATE TABLE public."EventDay" (
    "Id" bigserial PRIMARY KEY,
    "Date" timestamp,
    "EventId" bigint,
    "Active" boolean DEFAULT true
);

CREATE TABLE public."EventDrug" (
    "Id" bigserial PRIMARY KEY,
    "DrugId" bigint,
    "EventId" bigint
);

CREATE TABLE public."EventSupplement" (
    "Id" bigserial PRIMARY KEY,
    "SupplementId" bigint,
    "EventId" bigint
);

CREATE TABLE public."EventType" (
    "Id" bigserial PRIMARY KEY,
    "EventTypeFatherId" bigint,
    "Name" text,
    "Label" text,
    "HistoryTypeId" integer,
    "FatherTypeId" integer,
    "Default" boolean DEFAULT false,
    "AccountId" bigint,
    "Active" boolean DEFAULT true
);

CREATE TABLE public."Gateway" (
    "Id" bigserial PRIMARY KEY,
    "PropertyId" bigint,
    "AreaId" bigint,
    "Coordinate" point,
    "Description" text,
    "GatewayEUI" text,
    "Altitude" integer,
    "MacAddress" text,
    "StatusAlert" boolean,
    "Active" boolean DEFAULT true
);

-- "TrajectoryId" is filled by the trajectory trigger further down. The unique key is the duplicate that
-- GeolocationRepository.Create reports (23505) for one animal and event time.
CREATE TABLE public."Geolocation" (
    "Id" bigserial PRIMARY KEY,
    "AnimalId" bigint,
    "TrajectoryId" bigint,
    "EnvironmentId" bigint,
    "DateTimeEvent" timestamp,
    "Coordinate" point,
    "BatteryPercentage" double precision,
    "AccelAxisX" double precision,
    "AccelAxisY" double precision,
    "AccelAxisZ" double precision,
    UNIQUE ("AnimalId", "DateTimeEvent")
);

CREATE TABLE public."Georeferencing" (
    "Id" bigserial PRIMARY KEY,
    "Coordinates" polygon
);

CREATE TABLE public."History" (
    "Id" bigserial PRIMARY KEY,
    "UserId" bigint,
    "CreatedDateTime" timestamp,
    "InputTypeId" integer,
    "HistoryTypeId" integer,
    "TaskEventId" bigint
);

CREATE TABLE public."HistoryAnimal" (
    "Id" bigserial PRIMARY KEY,
    "AnimalId" bigint,
    "HistoryId" bigint
);

CREATE TABLE public."HistoryAnimalDrug" (
    "Id" bigserial PRIMARY KEY,
    "HistoryAnimalId" bigint,
    "DrugId" bigint
);

CREATE TABLE public."HistoryAnimalLot" (
    "Id" bigserial PRIMARY KEY,
    "HistoryAnimalId" bigint,
    "HistoryLotId" bigint,
    "IsCurrent" boolean,
    "DateTimeUnlink" timestamp
);

CREATE TABLE public."HistoryAnimalStatus" (
    "Id" bigserial PRIMARY KEY,
    "HistoryAnimalId" bigint,
    "AnimalStatusId" bigint,
    "IsActive" boolean DEFAULT true,
    "DeletionDate" timestamp
);

CREATE TABLE public."HistoryAnimalSupplement" (
    "Id" bigserial PRIMARY KEY,
    "HistoryAnimalId" bigint,
    "SupplementId" bigint
);

CREATE TABLE public."HistoryAnimalWeight" (
    "Id" bigserial PRIMARY KEY,
    "HistoryAnimalId" bigint,
    "Weight" double precision,
    "DateWeighing" timestamp,
    "IsValid" boolean DEFAULT true,
    "DeletionDate" timestamp
);

CREATE TABLE public."HistoryDevice" (
    "Id" bigserial PRIMARY KEY,
    "HistoryId" bigint,
    "DeviceId" bigint,
    "AlertDevice" integer,
    "Enabled" boolean
);

-- Tables HistoryLot..UserProperty, the views, the functions
-- and the trigger that files each new position into its trajectory.

CREATE TABLE public."HistoryLot" (
    "Id" bigserial PRIMARY KEY,
    "LotId" bigint,
    "HistoryId" bigint
);

CREATE TABLE public."HistoryLotArea" (
    "Id" bigserial PRIMARY KEY,
    "HistoryLotId" bigint,
    "AreaId" bigint
);

CREATE TABLE public."HistoryLotDrug" (
    "Id" bigserial PRIMARY KEY,
    "HistoryLotId" bigint,
    "DrugId" bigint
);

CREATE TABLE public."HistoryLotSupplement" (
    "Id" bigserial PRIMARY KEY,
    "HistoryLotId" bigint,
    "SupplementId" bigint
);

CREATE TABLE public."HistoryLotWeight" (
    "Id" bigserial PRIMARY KEY,
    "HistoryLotId" bigint,
    "Weight" double precision,
    "DateWeighing" timestamp,
    "IsValid" boolean NOT NULL DEFAULT true,
    "DeletionDate" timestamp
);

CREATE TABLE public."HistoryTaskEvent" (
    "Id" bigserial PRIMARY KEY,
    "TaskEventId" bigint,
    "HistoryId" bigint,
    "Status" integer
);

CREATE TABLE public."Ingredient" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "AccountId" bigint
);

CREATE TABLE public."ItemTransaction" (
    "Id" bigserial PRIMARY KEY,
    "TransactionsId" bigint,
    "AnimalId" bigint,
    "Value" numeric,
    "Active" boolean NOT NULL DEFAULT true
);

-- "Description" is a localizer key.
CREATE TABLE public."Languages" (
    "Id" bigserial PRIMARY KEY,
    "Key" text,
    "Description" text
);

CREATE TABLE public."Lot" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "DateCreated" timestamp,
    "PropertyId" bigint,
    "AreaId" bigint,
    "Weight" double precision,
    "Active" boolean NOT NULL DEFAULT true
);

CREATE TABLE public."Menu" (
    "Id" bigserial PRIMARY KEY,
    "MenuFatherId" bigint,
    "Name" text,
    "I18n" text,
    "Icon" text,
    "Href" text,
    "Active" boolean NOT NULL DEFAULT true
);

CREATE TABLE public."Notify" (
    "Id" bigserial PRIMARY KEY,
    "Type" integer,
    "PropertyId" bigint,
    "UserId" bigint,
    "Date" timestamp,
    "CreationDate" timestamp,
    "Active" boolean NOT NULL DEFAULT true
);

CREATE TABLE public."NotifyDevice" (
    "Id" bigserial PRIMARY KEY,
    "NotifyId" bigint,
    "Type" integer,
    "DeviceId" bigint,
    "GeolocationId" bigint,
    "AreaId" bigint
);

CREATE TABLE public."NotifyGateway" (
    "Id" bigserial PRIMARY KEY,
    "NotifyId" bigint,
    "GatewayId" bigint,
    "Status" integer
);

-- "Name" is a localizer key.
CREATE TABLE public."Pelage" (
    "Id" bigserial PRIMARY KEY,
    "Name" text
);

CREATE TABLE public."Property" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "TotalArea" double precision,
    "CNPJ" text,
    "RazaoSocial" text,
    "InscricaoEstadual" text,
    "OwnerName" text,
    "Email" text,
    "AccountId" bigint,
    "GeoreferencingId" bigint,
    "AddressId" bigint,
    "PropertyForwarderId" bigint,
    "PropertyType" integer,
    "Timezone" text,
    "OffsetUTC" smallint
);

CREATE TABLE public."PropertyForwarder" (
    "Id" bigserial PRIMARY KEY,
    "Url" text,
    "User" text,
    "Password" text
);

CREATE TABLE public."PropertyForwarderFields" (
    "Id" bigserial PRIMARY KEY,
    "PropertyForwarderId" bigint,
    "LorvenoName" text,
    "ClientName" text,
    "OrderJSON" integer
);

CREATE TABLE public."ResetPassword" (
    "Id" bigserial PRIMARY KEY,
    "UserId" bigint,
    "TokenHash" text,
    "ExpirationDate" timestamp,
    "TokenUsed" boolean NOT NULL DEFAULT false
);

CREATE TABLE public."Resource" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "Width" double precision,
    "Heigth" double precision,
    "Depth" double precision,
    "Capacity" double precision,
    "ResourceTypeId" bigint
);

CREATE TABLE public."ResourceArea" (
    "Id" bigserial PRIMARY KEY,
    "Code" text,
    "GeoreferencingId" bigint,
    "ResourceId" bigint,
    "AreaId" bigint
);

-- "Name" is a localizer key; "GeometryType" is GeometryTypeEnum.
CREATE TABLE public."ResourceType" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "AccountId" bigint,
    "GeometryType" integer,
    "Measurement" text
);

-- "Name" is a localizer key; ids follow the ProfileName enum.
CREATE TABLE public."Roles" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "Description" text
);

CREATE TABLE public."SlaughterSale" (
    "Id" bigserial PRIMARY KEY,
    "TransactionId" bigint,
    "ValueByAtKg" numeric,
    "CarcassYield" smallint,
    "TotalWeight" integer
);

CREATE TABLE public."Species" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "ClassificationTypeId" bigint,
    "Active" bit(1)
);

CREATE TABLE public."State" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "CountryId" bigint
);

CREATE TABLE public."SubSpecies" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "OnlyMocho" boolean,
    "Active" boolean,
    "Favorite" bit(1),
    "SpeciesId" bigint
);

CREATE TABLE public."SubSpeciesPelage" (
    "SubSpeciesId" bigint,
    "PelageId" bigint
);

CREATE TABLE public."Supplement" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "ProductBrand" text,
    "ExpectedConsumption" double precision,
    "ExpectedWeightGain" double precision,
    "Weight" double precision,
    "AverageCost" numeric,
    "AccountId" bigint,
    "SupplementTypeId" bigint
);

CREATE TABLE public."SupplementIngredient" (
    "Id" bigserial PRIMARY KEY,
    "SupplementId" bigint,
    "IngredientId" bigint,
    "Percentage" double precision
);

-- "Name" is a localizer key.
CREATE TABLE public."SupplementType" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "AccountId" bigint
);

CREATE TABLE public."TaskEvent" (
    "Id" bigserial PRIMARY KEY,
    "Description" text,
    "StartTime" time,
    "EndTime" time,
    "EventDayId" bigint,
    "Status" integer,
    "Done" boolean NOT NULL DEFAULT false,
    "Active" boolean NOT NULL DEFAULT true
);

-- "Type" is 'U' for a task created, changed or done, 'D' for one removed.
CREATE TABLE public."TaskEventHistoric" (
    "Id" bigserial PRIMARY KEY,
    "TaskEventId" bigint,
    "UserId" bigint,
    "Type" text,
    "Date" timestamp
);

CREATE TABLE public."TaskEventUser" (
    "Id" bigserial PRIMARY KEY,
    "TaskEventId" bigint,
    "UserId" bigint
);

-- One animal's positions from one device on one date; rows are made by the trigger on "Geolocation" below,
-- and a trajectory takes the id of its first position. "DateTrajectory" is a timestamp (midnight of the date), as
-- the code reads it with Convert.ToDateTime and casts it ::date where it needs the day.
CREATE TABLE public."Trajectory" (
    "Id" bigint PRIMARY KEY,
    "DateTrajectory" timestamp,
    "AnimalId" bigint,
    "DeviceId" bigint,
    "PropertyId" bigint,
    "Active" boolean NOT NULL DEFAULT true
);

-- "Type" is TransactionTypeEnum.
CREATE TABLE public."Transactions" (
    "Id" bigserial PRIMARY KEY,
    "Type" smallint,
    "DateTransaction" timestamp,
    "CustomerSupplierId" bigint,
    "CurrencyId" bigint,
    "TotalValue" numeric,
    "PropertyId" bigint,
    "Active" boolean NOT NULL DEFAULT true
);

-- "RoleId" defaults to owner (2): sign-up makes the user its new account's owner and sets no role.
CREATE TABLE public."User" (
    "Id" bigserial PRIMARY KEY,
    "Name" text,
    "Email" text,
    "Username" text,
    "Password" text,
    "AccountId" bigint,
    "RoleId" bigint DEFAULT 2,
    "ViewNotifies" boolean,
    "ReceiveEmailNotifies" boolean,
    "DefaultLanguage" text,
    "AcceptanceTerms" boolean NOT NULL DEFAULT false,
    "Active" boolean NOT NULL DEFAULT true
);

CREATE TABLE public."UserAccessControl" (
    "Id" bigserial PRIMARY KEY,
    "UserId" bigint,
    "DateTrajectoryLimit" timestamp
);

CREATE TABLE public."UserNotify" (
    "Id" bigserial PRIMARY KEY,
    "NotifyId" bigint,
    "UserId" bigint,
    "Read" boolean NOT NULL DEFAULT false
);

CREATE TABLE public."UserProperty" (
    "UserId" bigint,
    "PropertyId" bigint
);

-- Each new position joins the trajectory of its animal, the animal's device and the position's date, which is
-- made when missing. The new trajectory takes the position's own id, so no sequence is drawn and the
-- INSERT's "SELECT lastval()" still returns the position's id.
CREATE FUNCTION public.geolocation_trajectory() RETURNS trigger LANGUAGE plpgsql AS $$
DECLARE
    animal record;
BEGIN
    SELECT "PropertyId", "DeviceId" INTO animal FROM public."Animal" WHERE "Id" = NEW."AnimalId";

    SELECT "Id" INTO NEW."TrajectoryId" FROM public."Trajectory"
    WHERE "AnimalId" = NEW."AnimalId"
      AND "DeviceId" IS NOT DISTINCT FROM animal."DeviceId"
      AND "DateTrajectory" = NEW."DateTimeEvent"::date;

    IF NEW."TrajectoryId" IS NULL THEN
        INSERT INTO public."Trajectory" ("Id", "DateTrajectory", "AnimalId", "DeviceId", "PropertyId")
        VALUES (NEW."Id", NEW."DateTimeEvent"::date, NEW."AnimalId", animal."DeviceId", animal."PropertyId");
        NEW."TrajectoryId" := NEW."Id";
    END IF;

    RETURN NEW;
END
$$;

CREATE TRIGGER geolocation_trajectory BEFORE INSERT ON public."Geolocation"
    FOR EACH ROW WHEN (NEW."TrajectoryId" IS NULL) EXECUTE FUNCTION public.geolocation_trajectory();

-- Trading passes the AnimalStatusEnum name in lower case ('sold'); the labels are 'animalStatus.sold'. 0 if none.
CREATE FUNCTION public.getanimalstatusidbyname(statusname text) RETURNS bigint LANGUAGE sql STABLE AS $$
    SELECT COALESCE((SELECT "Id" FROM public."AnimalStatus"
                     WHERE lower("Label") = 'animalstatus.' || lower(statusname) LIMIT 1), 0);
$$;

-- The status an animal had before its latest status change (an item taken out of a trade goes back to it),
-- else the default status; 0 if none.
CREATE FUNCTION public.getanimalstatusbyid(animalid bigint) RETURNS bigint LANGUAGE sql STABLE AS $$
    SELECT COALESCE(
        (SELECT has."AnimalStatusId" FROM public."HistoryAnimalStatus" has
         JOIN public."HistoryAnimal" ha ON ha."Id" = has."HistoryAnimalId"
         WHERE ha."AnimalId" = animalid AND has."IsActive" = true
         ORDER BY has."Id" DESC OFFSET 1 LIMIT 1),
        (SELECT "Id" FROM public."AnimalStatus" WHERE "DefaultValue" = true LIMIT 1),
        0);
$$;

-- The properties each user belongs to, with their count of active animals.
CREATE VIEW public.vw_property AS
SELECT p."Id", p."Name", up."UserId",
       (SELECT COUNT(*) FROM public."Animal" a WHERE a."PropertyId" = p."Id" AND a."Active" = true) AS "TotalAnimals"
FROM public."Property" p
JOIN public."UserProperty" up ON up."PropertyId" = p."Id";

-- A user's active alerts, with the device, position and animal of a device alert or the gateway of a gateway alert.
CREATE VIEW public.vw_notify AS
SELECT n."Id", n."Type", n."Date", n."PropertyId", un."UserId", un."Read",
       nd."Id" AS "NotifyDeviceId", nd."Type" AS "AlertType", d."Code" AS "DeviceCode",
       nd."GeolocationId", nd."AreaId", g."Coordinate", g."BatteryPercentage",
       a."Id" AS "AnimalId", COALESCE(a."NickName", a."Code") AS "AnimalName",
       gw."Description", gw."MacAddress", ng."Status"
FROM public."UserNotify" un
JOIN public."Notify" n ON n."Id" = un."NotifyId"
LEFT JOIN public."NotifyDevice" nd ON nd."NotifyId" = n."Id"
LEFT JOIN public."Device" d ON d."Id" = nd."DeviceId"
LEFT JOIN public."Geolocation" g ON g."Id" = nd."GeolocationId"
LEFT JOIN public."Animal" a ON a."Id" = g."AnimalId"
LEFT JOIN public."NotifyGateway" ng ON ng."NotifyId" = n."Id"
LEFT JOIN public."Gateway" gw ON gw."Id" = ng."GatewayId"
WHERE n."Active" = true;

-- Every position of every animal.
CREATE VIEW public.vw_geolocations_animal AS
SELECT g."AnimalId" AS animalid, g."DateTimeEvent", g."Coordinate"::text AS "CoordinateString"
FROM public."Geolocation" g;

-- Each active animal's latest position, for the farm map.
CREATE VIEW public.vw_geolocations_property AS
SELECT DISTINCT ON (a."Id")
       a."PropertyId", a."Id", a."NickName", a."Code", a."DateBirth", a."Gender",
       a."SubSpeciesId", ss."Name" AS "SubSpecieName", a."DeviceId", d."Code" AS "DeviceCode",
       c."Name" AS "ClassificationName", g."DateTimeEvent" AS datetimeevent,
       g."Coordinate"::text AS "CoodinateString", g."Coordinate"::geometry AS "Coordinate"
FROM public."Animal" a
JOIN public."Geolocation" g ON g."AnimalId" = a."Id"
LEFT JOIN public."Device" d ON d."Id" = a."DeviceId"
LEFT JOIN public."SubSpecies" ss ON ss."Id" = a."SubSpeciesId"
LEFT JOIN public."Classification" c ON c."Id" = a."ClassificationId"
WHERE a."Active" = true
ORDER BY a."Id", g."DateTimeEvent" DESC;

-- Births (by "DateBirth") and deaths (status changes to 'animalStatus.dead') per month and property.
CREATE VIEW public.vw_birthdeath_indicator AS
SELECT EXTRACT(MONTH FROM a."DateBirth")::integer AS month, EXTRACT(YEAR FROM a."DateBirth")::integer AS year,
       COUNT(*)::integer AS qtd, 'birth' AS type, a."PropertyId" AS propertyid
FROM public."Animal" a
WHERE a."DateBirth" IS NOT NULL
GROUP BY 1, 2, 5
UNION ALL
SELECT EXTRACT(MONTH FROM h."CreatedDateTime")::integer, EXTRACT(YEAR FROM h."CreatedDateTime")::integer,
       COUNT(*)::integer, 'death', a."PropertyId"
FROM public."HistoryAnimalStatus" has
JOIN public."AnimalStatus" s ON s."Id" = has."AnimalStatusId" AND s."Label" = 'animalStatus.dead'
JOIN public."HistoryAnimal" ha ON ha."Id" = has."HistoryAnimalId"
JOIN public."History" h ON h."Id" = ha."HistoryId"
JOIN public."Animal" a ON a."Id" = ha."AnimalId"
WHERE has."IsActive" = true
GROUP BY 1, 2, 5;
