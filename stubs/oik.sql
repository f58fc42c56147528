-- Stand-in database: the OIK tables that the web service's SQL reads, and the state of the TM and
-- RB servers (tm_*), which the Belbeno.Oik.Tm stand-in reads and writes. Safe to run twice.
-- A tag address in SQL (tma) is ch << 24 | rtu << 16 | point.
SET client_min_messages = warning;

CREATE TABLE IF NOT EXISTS oik_doc (
    id uuid PRIMARY KEY,
    doc_type int NOT NULL,
    name text NOT NULL,
    user_id int,
    group_id int
);
CREATE TABLE IF NOT EXISTS oik_doc_tags (doc_id uuid NOT NULL, tag text NOT NULL);
CREATE TABLE IF NOT EXISTS oik_doc_scheme (id uuid PRIMARY KEY, scheme_id int NOT NULL, content_json text);
CREATE TABLE IF NOT EXISTS oik_doc_svg (id uuid PRIMARY KEY, content bytea);
CREATE TABLE IF NOT EXISTS oik_doc_pdf (id uuid PRIMARY KEY, content bytea);
CREATE TABLE IF NOT EXISTS oik_doc_report (id uuid PRIMARY KEY, content text);
CREATE TABLE IF NOT EXISTS oik_sch_bindings (
    binding_type int NOT NULL,
    tob_scheme int NOT NULL,
    tob_type int NOT NULL,
    tob_object int NOT NULL,
    tma int,
    tma_type int,
    name text,
    value text
);
CREATE TABLE IF NOT EXISTS oik_placards_types (
    id int PRIMARY KEY,
    name text NOT NULL,
    action int NOT NULL DEFAULT 0,
    icon bytea,
    priority int NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS oik_placards_active (
    id uuid PRIMARY KEY,
    type_id int NOT NULL,
    created_time timestamp NOT NULL,
    operator text,
    index int,
    comment text,
    tob_scheme int NOT NULL,
    tob_object int NOT NULL,
    scale real NOT NULL DEFAULT 1,
    position int NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS oik_plan_charts (
    id uuid PRIMARY KEY,
    object_name text NOT NULL,
    plan_tma int NOT NULL,
    fact_tma int NOT NULL,
    plan_step real NOT NULL,
    fault_margin_upper real NOT NULL,
    fault_margin_lower real NOT NULL
);
-- tags: {"Statuses":[addr,...],"Analogs":[addr,...]}
CREATE TABLE IF NOT EXISTS oik_tmtag_list (
    id uuid PRIMARY KEY,
    name text NOT NULL,
    tags text,
    ownerid int NOT NULL,
    ispublic boolean NOT NULL DEFAULT false
);

-- The TM and RB servers' state. permissions: the user's rights mask.
CREATE TABLE IF NOT EXISTS tm_users (
    id int PRIMARY KEY,
    name text UNIQUE NOT NULL,
    password text NOT NULL,
    group_id int,
    permissions bigint NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS tm_channels (ch int PRIMARY KEY, name text);
CREATE TABLE IF NOT EXISTS tm_rtus (ch int, rtu int, name text, PRIMARY KEY (ch, rtu));
CREATE TABLE IF NOT EXISTS tm_status_classes (
    id int PRIMARY KEY,
    name text,
    caption_off text, caption_on text, caption_break text, caption_malfunction text,
    flag1_name text, caption_flag1_off text, caption_flag1_on text,
    flag2_name text, caption_flag2_off text, caption_flag2_on text,
    flag3_name text, caption_flag3_off text, caption_flag3_on text,
    flag4_name text, caption_flag4_off text, caption_flag4_on text
);
CREATE TABLE IF NOT EXISTS tm_analog_classes (id int PRIMARY KEY, name text);
-- s2_flags: 1 break, 2 malfunction; telecontrol: the status can be switched remotely.
CREATE TABLE IF NOT EXISTS tm_statuses (
    ch int, rtu int, point int,
    name text,
    status int NOT NULL DEFAULT 0,
    flags int NOT NULL DEFAULT 0,
    s2_flags int NOT NULL DEFAULT 0,
    change_time timestamp,
    update_time timestamp,
    importance int NOT NULL DEFAULT 0,
    class_id int,
    telecontrol boolean NOT NULL DEFAULT false,
    PRIMARY KEY (ch, rtu, point)
);
-- teleregulation: 0 none, 1 step (by reg_step), 2 code, 3 value.
CREATE TABLE IF NOT EXISTS tm_analogs (
    ch int, rtu int, point int,
    name text,
    value real NOT NULL DEFAULT 0,
    flags int NOT NULL DEFAULT 0,
    change_time timestamp,
    update_time timestamp,
    class_id int,
    unit text,
    precision int NOT NULL DEFAULT 0,
    teleregulation int NOT NULL DEFAULT 0,
    reg_step real NOT NULL DEFAULT 1,
    PRIMARY KEY (ch, rtu, point)
);
-- type: a TmEventTypes bit; tm_type: 1 status, 2 analog.
CREATE TABLE IF NOT EXISTS tm_events (
    id bigserial PRIMARY KEY,
    time timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    type int NOT NULL,
    importance int NOT NULL DEFAULT 0,
    text text,
    state text,
    username text,
    tm_type int,
    ch int, rtu int, point int,
    class_id int
);
CREATE TABLE IF NOT EXISTS tm_analog_retro (
    ch int NOT NULL, rtu int NOT NULL, point int NOT NULL,
    retro_index int NOT NULL DEFAULT 0,
    time timestamp NOT NULL,
    value real NOT NULL,
    unreliable boolean NOT NULL DEFAULT false
);
CREATE TABLE IF NOT EXISTS tm_impulse_archive (
    ch int NOT NULL, rtu int NOT NULL, point int NOT NULL,
    time timestamp NOT NULL,
    value real NOT NULL,
    unreliable boolean NOT NULL DEFAULT false
);
CREATE TABLE IF NOT EXISTS tm_alerts (
    id serial PRIMARY KEY,
    importance int NOT NULL DEFAULT 0,
    time timestamp NOT NULL,
    text text,
    tm_type int,
    ch int, rtu int, point int
);
-- A condition of switching the status (ch, rtu, point) to command: the status it names is cond_status.
CREATE TABLE IF NOT EXISTS tm_telecontrol_conditions (
    id serial PRIMARY KEY,
    ch int NOT NULL, rtu int NOT NULL, point int NOT NULL,
    command int NOT NULL,
    text text NOT NULL,
    cond_ch int NOT NULL, cond_rtu int NOT NULL, cond_point int NOT NULL,
    cond_status int NOT NULL
);

-- The user the service connects as (appsettings.json, Oik:User).
INSERT INTO tm_users (id, name, password, group_id, permissions)
VALUES (1, 'web', 'web', NULL, 0)
ON CONFLICT (id) DO NOTHING;
