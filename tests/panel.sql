-- The tests' panel, loaded over the schema of stubs/psa.sql: a reseller with a client and a
-- domain each, a client and a domain of the admin's own, and rows in every table the usage reads.
INSERT INTO clients (id, login, type, parent_id) VALUES
    (2, 'res1', 'reseller', 1), (3, 'rclient', 'client', 2), (4, 'aclient', 'client', 1);
INSERT INTO domains (id, name, cl_id, webspace_id, dns_zone_id) VALUES
    (1, 'res1.test', 2, 0, 1), (2, 'rclient.test', 3, 0, 0), (3, 'aclient.test', 4, 0, 0), (4, 'admin.test', 1, 0, 0);
INSERT INTO client_ips (cl_id, ip_address, type) VALUES
    (1, '192.0.2.1', 'shared'), (2, '192.0.2.1', 'shared'), (2, '192.0.2.2', 'exclusive'),
    (3, '192.0.2.4', 'shared'), (4, '192.0.2.3', 'exclusive');
INSERT INTO domain_ips (dom_id, ip_address) VALUES
    (1, '192.0.2.2'), (2, '192.0.2.4'), (3, '192.0.2.3'), (4, '192.0.2.1');
INSERT INTO Templates (id, owner_id, type, name, uuid) VALUES
    (1, 2, 'domain', 'Res Domain', 'guid-d1'), (2, 2, 'addon', 'Res Addon', 'guid-a1'),
    (3, 2, 'reseller', 'Res Reseller', NULL), (4, 1, 'reseller', 'Admin Reseller', 'guid-r1'),
    (5, 1, 'domain', 'Admin Domain', 'guid-d2');
INSERT INTO subscriptions (object_type, object_id, plan_id) VALUES
    ('domain', 1, 1), ('domain', 1, 2), ('client', 2, 4);

INSERT INTO misc (param, val) VALUES ('FullHostName', 'panel.test');
-- Server 1 is this machine's MariaDB, as stubs/panel-db.sh sets it up; server 2 is remote.
INSERT INTO DatabaseServers (id, type, host, port, server_version, admin_login, admin_password) VALUES
    (1, 'mysql', 'localhost', 3306, '10.11', 'psa', 'psa'), (2, 'mssql', 'db.example.net\\SQL', 1433, '2019', 'sa', 'sa');
INSERT INTO data_bases (id, dom_id, db_server_id) VALUES (1, 1, 1), (2, 1, 2), (3, 2, 1);
INSERT INTO hosting (dom_id, sys_user_id, perl, asp, webstat, php, php_version, php_handler_type) VALUES
    (1, 1, 'true', 'false', 'awstats', 'true', '8.2', 'fastcgi'), (2, 2, 'false', 'false', 'none', 'false', NULL, NULL);
INSERT INTO sys_users (id, login, quota) VALUES (1, 'res1user', 0), (2, 'rclientuser', 1000), (3, 'webuser1', 0), (4, 'ftpuser1', 0);
INSERT INTO web_users (id, dom_id, sys_user_id) VALUES (1, 1, 3);
INSERT INTO ftp_users (id, dom_id, sys_user_id) VALUES (1, 1, 4);
INSERT INTO Components (name, version) VALUES ('sitebuilder', '5.0'), ('horde', 'not_installed');
INSERT INTO disk_usage (dom_id, httpdocs, httpsdocs, anonftp, mailboxes, maillists, mysql_dbases, mssql_dbases) VALUES
    (1, 10, 20, 5, 7, 3, 100, 50);
INSERT INTO mail (id, dom_id, mail_name) VALUES (1, 1, 'info'), (2, 1, 'sales');
INSERT INTO domain_aliases (id, dom_id) VALUES (1, 1), (2, 1), (3, 1);
INSERT INTO maillists (id, dom_id) VALUES (1, 1);
INSERT INTO DomainServices (id, dom_id, type, parameters_id) VALUES (1, 1, 'tomcat', 0), (2, 1, 'mail', 1);
INSERT INTO webapps (id, domain_service_id) VALUES (1, 1);
INSERT INTO `parameters` (id, parameter, value) VALUES (1, 'webmail_type', 'horde');
INSERT INTO dns_recs_t (id, type, opt) VALUES (1, 'AXFR', '192.0.2.0/24');
INSERT INTO dns_zone (id) VALUES (1);
INSERT INTO dns_recs (id, dns_zone_id, type, opt) VALUES (1, 1, 'AXFR', '192.0.2.0/24');
INSERT INTO sa_conf (mailname, flt_enabled) VALUES ('info@res1.test', 'true');
INSERT INTO mn_param (mn_id, param, val) VALUES (1, 'antivir_incoming', 'true');
INSERT INTO dom_param (dom_id, param, val) VALUES (1, 'stat_ttl', '12'), (3, 'iis_app_pool', 'true');
