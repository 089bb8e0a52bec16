-- Test data: every table emptied, then filled with the rows the tests reason about.
CREATE TABLE IF NOT EXISTS dar_order_log (LIKE dar_order INCLUDING ALL);
TRUNCATE admin_user, emp.emp_employee, auth_organize, auth_user_permission, user_data_handover, ent_company,
    ent_company_institution, cfg_warehouse, wms.warehouse_grid, order_list, order_mbl_data, soms.overseas_order_list,
    soms.overseas_customer_clearance_info, sso.permission, sso.account, sso.user_data_scope, sso.data_scope,
    biz_order, dar_order, dar_order_group, dar_order_log RESTART IDENTITY;

INSERT INTO emp.emp_employee VALUES (1, false), (4, true);
-- uid, username, name_cn, name_en, emp_id, group, department, company, position, position category
INSERT INTO admin_user VALUES
    (1, 'zhangsan', '张三', 'San Zhang', 1, 100, 10, 1, 7, 70),
    (2, 'lisi', '李四', 'Si Li', NULL, 100, 10, 1, 8, 80),
    (3, 'wangwu', '王五', 'Wu Wang', NULL, 110, 11, 1, 9, 90),
    (4, 'zhaoliu', '赵六', 'Liu Zhao', 4, 101, 10, 1, 10, 100),
    (5, 'sunqi', '孙七', 'Qi Sun', NULL, 200, 20, 2, 11, 110),
    (6, 'admin', '管理员', 'Admin', NULL, 100, 10, 1, 1, 10),
    (7, 'zhouba', '周八', 'Ba Zhou', NULL, 100, 10, 1, 2, 20),
    (8, 'wujiu', '吴九', 'Jiu Wu', NULL, 101, 10, 1, 12, 120),
    (9, 'zhengshi', '郑十', 'Shi Zheng', NULL, 110, 11, 1, 13, 130);
INSERT INTO auth_organize VALUES (10, '销售部', false), (11, '操作部', false), (20, '海外部', false),
    (100, '销售一组', false), (101, '销售二组', false), (110, '操作一组', false), (200, '海外一组', false);
INSERT INTO ent_company VALUES (1, '一号公司', 'Company One', '一号', false), (2, '二号公司', 'Company Two', '二号', false),
    (3, '三号公司', 'Company Three', '三号', true);
INSERT INTO ent_company_institution VALUES (1);
INSERT INTO order_list (customer_id) VALUES (2);
INSERT INTO cfg_warehouse VALUES (1, 'SHA1', '上海一仓', 'Shanghai WH1', 'CN', '上海', 1, false),
    (2, 'LAX1', '洛杉矶仓', 'Los Angeles WH', 'US', 'LA', 2, false), (3, 'HAM1', '汉堡仓', 'Hamburg WH', 'DE', 'HH', 1, true);
INSERT INTO wms.warehouse_grid VALUES (1, 'A-01', false), (2, 'B-02', true);

INSERT INTO sso.permission (code, name, parent_code, sort) VALUES ('order', '订单', NULL, 1), ('Order.View', '查看订单', 'order', 2),
    ('order.edit', '编辑订单', 'order', 3);
INSERT INTO auth_user_permission (uid, code, is_delete) VALUES (1, 'order', false), (1, 'Order.View', false), (1, 'order.edit', true);
INSERT INTO sso.account VALUES (1, 0, '{1,2}'), (6, 1, '{1}');
-- levels: 1 personal, 3 group, 5 department, 7 company, 9 all data
INSERT INTO sso.user_data_scope (uid, code, level, position_level, custom_ids) VALUES
    (1, 'order.view', 1, NULL, NULL), (2, 'order.view', 3, NULL, NULL), (3, 'order.view', 5, NULL, NULL),
    (4, 'order.view', NULL, 3, '100'), (5, 'order.view', 7, NULL, NULL), (7, 'order.view', 9, NULL, NULL), (8, 'order.view', 1, 3, '101'),
    (8, 'DS:WAREHOUSE', NULL, NULL, '1,2'), (8, 'DS:PORT', NULL, NULL, 'CNSHA'), (8, 'DS:EMPTY', NULL, NULL, NULL);
INSERT INTO sso.data_scope VALUES ('DS:PORT', 'CNSHA,USLAX'), ('DS:WAREHOUSE', '1,2');

-- user 1 hands his data to user 9 (this table's type 1) and to user 4, who has left
INSERT INTO user_data_handover (auid, new_auid, types, auth_start, auth_end) VALUES
    (1, 9, '1', now() - interval '1 day', now() + interval '30 day'), (1, 4, NULL, now() - interval '1 day', now() + interval '30 day'),
    (2, 9, '2', now() - interval '1 day', now() + interval '30 day');

INSERT INTO biz_order (order_no, warehouse_id, port_code, created_by) VALUES ('SO-001', 1, 'CNSHA', 1), ('SO-002', 2, 'CNSHA', 2),
    ('SO-003', 3, 'USLAX', 4), ('SO-004', 1, 'USLAX', 3), ('SO-005', 3, 'DEHAM', 5), ('SO-006', 2, 'CNSHA', 6);
INSERT INTO dar_order (order_id, auid, u_position_id, u_company_id, u_department_id, u_group_id, auth_end) VALUES
    (1, 1, 70, 1, 10, 100, '2099-01-01'), (2, 2, 80, 1, 10, 100, '2099-01-01'), (3, 4, 100, 1, 10, 101, '2099-01-01'),
    (4, 3, 90, 1, 11, 110, '2099-01-01'), (5, 5, 110, 2, 20, 200, '2099-01-01');
INSERT INTO dar_order_group (order_id, auth_company_ids, auth_dept_ids, auth_group_ids, auth_position_ids, auth_auid_ids)
SELECT order_id, array_agg(DISTINCT u_company_id), array_agg(DISTINCT u_department_id), array_agg(DISTINCT u_group_id),
       array_agg(DISTINCT u_position_id), array_agg(DISTINCT auid)
FROM dar_order GROUP BY order_id;
INSERT INTO dar_order_log SELECT * FROM dar_order WHERE auid = 3;
