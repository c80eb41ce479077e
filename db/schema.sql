-- PostgreSQL schema of the procedures the service calls through ExecutionProcedureService.
-- Output columns are quoted so they keep the names the service reads; shift times are UTC.

CREATE SCHEMA utl;
CREATE SCHEMA mes;
CREATE SCHEMA telbetec;

CREATE TABLE utl.settings (
    settingname text PRIMARY KEY,
    value       text
);

CREATE FUNCTION utl.getsettings()
RETURNS TABLE ("SettingName" text, "Value" text) LANGUAGE sql STABLE AS $$
    SELECT settingname, value FROM utl.settings
$$;

CREATE TABLE mes.shifts (
    shiftid        integer PRIMARY KEY,
    productiondate date NOT NULL,
    shiftstart     timestamptz NOT NULL,
    shiftend       timestamptz NOT NULL,
    shift          text NOT NULL,  -- 'D' or 'N'
    crew           text NOT NULL
);

-- Without ShiftId: the shift running now. With it: that shift. PreviousShiftId is the shift that
-- started last before it (0 when there is none).
CREATE FUNCTION mes.getshiftbyparameters(shiftid integer DEFAULT NULL)
RETURNS TABLE ("PreviousShiftId" integer, "CurrentProductionDate" timestamp,
               "CurrentStart" timestamptz, "CurrentEnd" timestamptz, "CurrentShift" text, "CurrentCrew" text)
LANGUAGE sql STABLE AS $$
    SELECT COALESCE((SELECT p.shiftid FROM mes.shifts p WHERE p.shiftstart < s.shiftstart
                     ORDER BY p.shiftstart DESC LIMIT 1), 0),
           s.productiondate::timestamp, s.shiftstart, s.shiftend, s.shift, s.crew
    FROM mes.shifts s
    WHERE CASE WHEN $1 IS NULL THEN s.shiftstart <= now() AND now() < s.shiftend
               ELSE s.shiftid = $1 END
$$;

CREATE TABLE telbetec.emailrecipientsresources (
    resource           text PRIMARY KEY,
    emailrecipients    text,  -- ';'-separated
    emailrecipientsbcc text   -- ';'-separated
);

CREATE FUNCTION telbetec.getemailrecipientsresources(resource text)
RETURNS TABLE ("EmailRecipients" text, "EmailRecipientsBCC" text) LANGUAGE sql STABLE AS $$
    SELECT emailrecipients, emailrecipientsbcc FROM telbetec.emailrecipientsresources WHERE resource = $1
$$;

-- The send log: one row a send, Status 'Success' or 'Error'.
CREATE TABLE telbetec.shiftreportemail (
    id         serial PRIMARY KEY,
    shiftid    integer NOT NULL,
    sentat     timestamptz NOT NULL,
    recipients text,
    status     text NOT NULL
);

CREATE FUNCTION telbetec.getshiftreportemail(shiftid integer)
RETURNS TABLE ("ShiftId" integer, "SentAt" timestamptz, "Recipients" text, "Status" text)
LANGUAGE sql STABLE AS $$
    SELECT shiftid, sentat, recipients, status FROM telbetec.shiftreportemail WHERE shiftid = $1 ORDER BY id
$$;

CREATE FUNCTION telbetec.insertshiftreportemail(shiftid integer, sentat timestamptz, recipients text, status text)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO telbetec.shiftreportemail (shiftid, sentat, recipients, status) VALUES ($1, $2, $3, $4)
$$;
