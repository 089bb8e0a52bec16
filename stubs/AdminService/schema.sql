-- Stand-in admin / SSO service: its own tables. Users and their permission codes are the library's
-- admin_user and auth_user_permission tables.
CREATE SCHEMA IF NOT EXISTS sso;

-- Permission definitions; parent_code builds the tree.
CREATE TABLE sso.permission (
    code varchar(200) PRIMARY KEY,
    name varchar(100),
    parent_code varchar(200),
    description varchar(500),
    url varchar(500),
    icon varchar(100),
    sort smallint,
    require_data_permission boolean NOT NULL DEFAULT false
);

-- Account type (1 = Super) and the companies whose data the user may see.
CREATE TABLE sso.account (
    uid bigint PRIMARY KEY,
    account_type int NOT NULL DEFAULT 0,
    company_ids bigint[]
);

-- A user's data scope per permission code: level, position level and custom ids (DataPermissionLevelEnum values).
CREATE TABLE sso.user_data_scope (
    id bigserial PRIMARY KEY,
    uid bigint NOT NULL,
    code varchar(200) NOT NULL,
    level int,
    position_level int,
    custom_ids varchar(2000)
);

-- The global data-scope list.
CREATE TABLE sso.data_scope (
    code varchar(200) PRIMARY KEY,
    custom_ids varchar(2000)
);
