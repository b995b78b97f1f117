-- Plainest schema of the existing pallet-account database, with only the tables and columns that
-- this program's SQL names. The program itself never creates tables.

CREATE TABLE benutzer (
    key          bigint PRIMARY KEY,
    benutzername text NOT NULL DEFAULT '',
    kennwort     text NOT NULL DEFAULT '',
    rechte       text,
    vorname      text,
    nachname     text,
    lockedtp     bigint,
    email        text,
    tel          text,
    fax          text
);

CREATE TABLE tauschpartner (
    key     bigint PRIMARY KEY,
    kurzbez text NOT NULL DEFAULT '',
    refno   text NOT NULL DEFAULT '',
    bez1    text NOT NULL DEFAULT '',
    bez2    text NOT NULL DEFAULT '',
    strasse text NOT NULL DEFAULT '',
    land    text NOT NULL DEFAULT '',
    plz     text NOT NULL DEFAULT '',
    ort     text NOT NULL DEFAULT '',
    inaktiv integer NOT NULL DEFAULT 0,
    killed  integer NOT NULL DEFAULT 0
);

CREATE TABLE ladungstraeger (
    key     bigint PRIMARY KEY,
    kurzbez text NOT NULL DEFAULT '',
    bez1    text NOT NULL DEFAULT '',
    bez2    text NOT NULL DEFAULT '',
    image   text,
    price   numeric,
    weight  numeric,
    inaktiv integer NOT NULL DEFAULT 0,
    killed  integer NOT NULL DEFAULT 0
);

CREATE TABLE groups (
    key  bigint PRIMARY KEY,
    name text NOT NULL DEFAULT '',
    type text NOT NULL
);

CREATE TABLE grouprelations (
    type      text NOT NULL,
    type_key  bigint NOT NULL,
    group_key bigint NOT NULL
);

CREATE TABLE bewegungen_kopf (
    key         bigserial PRIMARY KEY,
    belegnr     text,
    text        text,
    zeit        bigint NOT NULL,
    tp1_key     bigint NOT NULL,
    tp2_key     bigint NOT NULL,
    create_user text,
    create_time bigint,
    edit_user   text,
    edit_time   bigint,
    userfield1  text,
    userfield2  text,
    userfield3  text
);

CREATE TABLE bewegungen (
    key                 bigserial PRIMARY KEY,
    bewegungen_kopf_key bigint NOT NULL,
    lt_key              bigint NOT NULL,
    tp1_lt              integer NOT NULL DEFAULT 0,
    tp1_lt_multi        integer NOT NULL DEFAULT 1,
    tp2_lt              integer NOT NULL DEFAULT 0,
    tp2_lt_multi        integer NOT NULL DEFAULT 1,
    bemerkung           text
);

CREATE TABLE signaturen (
    bewegungen_kopf_key bigint NOT NULL,
    signatur            text,
    signaturname        text
);

CREATE TABLE connections (
    key          bigserial PRIMARY KEY,
    tick         bigint NOT NULL DEFAULT 0,
    benutzername text NOT NULL DEFAULT '',
    logon_time   bigint
);

CREATE TABLE system (
    key   text PRIMARY KEY,
    value text NOT NULL DEFAULT ''
);

CREATE TABLE userlist (
    userfield_number integer NOT NULL,
    value            text NOT NULL DEFAULT ''
);

CREATE TABLE bestand (
    tp_key   bigint NOT NULL,
    lt_key   bigint NOT NULL,
    value    bigint NOT NULL DEFAULT 0,
    minvalue bigint
);
