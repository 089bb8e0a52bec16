-- Tables that the library's SQL reads and writes, in their plainest form.
CREATE SCHEMA IF NOT EXISTS emp;
CREATE SCHEMA IF NOT EXISTS wms;
CREATE SCHEMA IF NOT EXISTS soms;

CREATE TABLE emp.emp_employee (
    id bigint PRIMARY KEY,
    is_leave_office boolean NOT NULL DEFAULT false
);

CREATE TABLE admin_user (
    uid bigint PRIMARY KEY,
    username varchar(100),
    name_cn varchar(100),
    name_en varchar(100),
    emp_id bigint,
    org_id bigint,
    department_id bigint,
    institution_company_id bigint,
    position bigint,
    position_category bigint NOT NULL DEFAULT 0,
    is_delete boolean NOT NULL DEFAULT false
);

CREATE TABLE auth_organize (
    id bigint PRIMARY KEY,
    name_cn varchar(100),
    is_delete boolean NOT NULL DEFAULT false
);

CREATE TABLE auth_user_permission (
    id bigserial PRIMARY KEY,
    uid bigint NOT NULL,
    code varchar(200) NOT NULL,
    is_delete boolean NOT NULL DEFAULT false
);

CREATE TABLE user_data_handover (
    id bigserial PRIMARY KEY,
    auid bigint NOT NULL,
    new_auid bigint NOT NULL,
    types varchar(100),
    auth_start timestamp NOT NULL,
    auth_end timestamp NOT NULL,
    is_delete boolean NOT NULL DEFAULT false
);

CREATE TABLE ent_company (
    id bigint PRIMARY KEY,
    name_cn varchar(200),
    name_en varchar(200),
    name_fs varchar(200),
    is_delete boolean NOT NULL DEFAULT false
);

CREATE TABLE ent_company_institution (
    company_id bigint NOT NULL
);

CREATE TABLE cfg_warehouse (
    id bigint PRIMARY KEY,
    code varchar(50),
    name varchar(200),
    name_en varchar(200),
    country_code varchar(10),
    full_address varchar(500),
    warehouse_type int,
    is_delete boolean NOT NULL DEFAULT false
);

CREATE TABLE wms.warehouse_grid (
    id bigint PRIMARY KEY,
    code varchar(50),
    is_delete boolean NOT NULL DEFAULT false
);

CREATE TABLE order_list (
    id bigserial PRIMARY KEY,
    customer_id bigint,
    created_time timestamp NOT NULL DEFAULT now()
);

CREATE TABLE order_mbl_data (
    id bigserial PRIMARY KEY,
    ship_company_id bigint,
    agent_id bigint,
    created_time timestamp NOT NULL DEFAULT now()
);

CREATE TABLE soms.overseas_order_list (
    id bigserial PRIMARY KEY,
    customer_id bigint,
    created_time timestamp NOT NULL DEFAULT now()
);

CREATE TABLE soms.overseas_customer_clearance_info (
    id bigserial PRIMARY KEY,
    broker_id bigint,
    created_time timestamp NOT NULL DEFAULT now()
);
