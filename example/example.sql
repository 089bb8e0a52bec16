-- The example's own tables (orders, their permission rows and group summary) and a little data.
CREATE TABLE IF NOT EXISTS biz_order (
    id bigserial PRIMARY KEY,
    order_no varchar(50),
    warehouse_id bigint,
    port_code varchar(10),
    created_at timestamp NOT NULL DEFAULT now(),
    created_by bigint NOT NULL DEFAULT 0,
    is_deleted boolean NOT NULL DEFAULT false,
    deleted_by bigint NOT NULL DEFAULT 0,
    deleted_at timestamp
);

CREATE TABLE IF NOT EXISTS dar_order (
    id bigserial PRIMARY KEY,
    order_id bigint NOT NULL,
    auid bigint NOT NULL,
    u_position_id bigint NOT NULL DEFAULT 0,
    u_company_id bigint NOT NULL DEFAULT 0,
    u_department_id bigint NOT NULL DEFAULT 0,
    u_group_id bigint NOT NULL DEFAULT 0,
    auth_end timestamp NOT NULL,
    inherit int NOT NULL DEFAULT 0,
    is_delete boolean NOT NULL DEFAULT false,
    created_by bigint NOT NULL DEFAULT 0,
    created_time timestamp NOT NULL DEFAULT now(),
    updated_by bigint,
    updated_time timestamp
);

CREATE TABLE IF NOT EXISTS dar_order_group (
    id bigserial PRIMARY KEY,
    order_id bigint NOT NULL,
    auth_company_ids bigint[],
    auth_dept_ids bigint[],
    auth_group_ids bigint[],
    auth_position_ids bigint[],
    auth_auid_ids bigint[],
    is_delete boolean NOT NULL DEFAULT false,
    created_by bigint NOT NULL DEFAULT 0,
    created_time timestamp NOT NULL DEFAULT now(),
    updated_time timestamp
);

-- Two users of one sales group: user 1 sees his own orders, user 2 her whole group's.
INSERT INTO admin_user (uid, username, name_cn, name_en, org_id, department_id, institution_company_id, position, position_category)
VALUES (1, 'zhangsan', '张三', 'San Zhang', 100, 10, 1, 7, 70),
       (2, 'lisi', '李四', 'Si Li', 100, 10, 1, 8, 80),
       (3, 'wangwu', '王五', 'Wu Wang', 101, 10, 1, 9, 90);
INSERT INTO sso.permission (code, name) VALUES ('order.view', '查看订单');
INSERT INTO auth_user_permission (uid, code) VALUES (1, 'order.view'), (2, 'order.view');
INSERT INTO sso.account (uid, account_type, company_ids) VALUES (1, 0, '{1}'), (2, 0, '{1}');
INSERT INTO sso.user_data_scope (uid, code, level) VALUES (1, 'order.view', 1), (2, 'order.view', 3);
INSERT INTO biz_order (order_no, warehouse_id, port_code) VALUES ('SO-001', 1, 'CNSHA'), ('SO-002', 1, 'CNSHA'), ('SO-003', 2, 'USLAX');
INSERT INTO dar_order (order_id, auid, u_position_id, u_company_id, u_department_id, u_group_id, auth_end)
VALUES (1, 1, 70, 1, 10, 100, '2099-01-01'), (2, 2, 80, 1, 10, 100, '2099-01-01'), (3, 3, 90, 1, 10, 101, '2099-01-01');
INSERT INTO dar_order_group (order_id, auth_company_ids, auth_dept_ids, auth_group_ids, auth_position_ids, auth_auid_ids)
SELECT order_id, array_agg(DISTINCT u_company_id), array_agg(DISTINCT u_department_id), array_agg(DISTINCT u_group_id),
       array_agg(DISTINCT u_position_id), array_agg(DISTINCT auid)
FROM dar_order GROUP BY order_id;
