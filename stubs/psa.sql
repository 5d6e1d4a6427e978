-- Stand-in for the panel's database schema: the tables and columns that the SQL in src/PsaInfo.cs
-- names, the misc table, and the plainest account, domain, IP, template and plan tables that the
-- PsaStructure stand-in reads. Loading it drops and recreates every table; the panel keeps only
-- its admin account.

DROP TABLE IF EXISTS clients, domains, client_ips, domain_ips, Templates, subscriptions, misc,
    data_bases, DatabaseServers, hosting, Components, webapps, DomainServices, `parameters`,
    dns_recs_t, dns_zone, dns_recs, mail, sys_users, dom_param, web_users, ftp_users, fpse_users,
    domain_aliases, maillists, disk_usage, sa_conf, mn_param;

-- Accounts: type is 'admin', 'reseller' or 'client'; parent_id is the owning account's id.
CREATE TABLE clients (id INT PRIMARY KEY, login VARCHAR(64) NOT NULL, type VARCHAR(16) NOT NULL, parent_id INT NOT NULL DEFAULT 0);
-- cl_id is the owning account; webspace_id is the parent domain of a subdomain, 0 for a main domain.
CREATE TABLE domains (id INT PRIMARY KEY, name VARCHAR(255) NOT NULL, cl_id INT NOT NULL, webspace_id INT NOT NULL DEFAULT 0, dns_zone_id INT NOT NULL DEFAULT 0);
-- type is 'shared' or 'exclusive'.
CREATE TABLE client_ips (cl_id INT NOT NULL, ip_address VARCHAR(64) NOT NULL, type VARCHAR(16) NOT NULL);
CREATE TABLE domain_ips (dom_id INT NOT NULL, ip_address VARCHAR(64) NOT NULL);
-- type is 'reseller', 'domain' or 'addon'; uuid is the template's guid, when it has one.
CREATE TABLE Templates (id INT PRIMARY KEY, owner_id INT NOT NULL, type VARCHAR(16) NOT NULL, name VARCHAR(255) NOT NULL, uuid VARCHAR(64) NULL);
-- object_type is 'domain' or 'client'; plan_id is a Templates id.
CREATE TABLE subscriptions (object_type VARCHAR(16) NOT NULL, object_id INT NOT NULL, plan_id INT NOT NULL);
CREATE TABLE misc (param VARCHAR(255) PRIMARY KEY, val VARCHAR(255) NULL);

CREATE TABLE data_bases (id INT PRIMARY KEY, dom_id INT NOT NULL, db_server_id INT NOT NULL);
CREATE TABLE DatabaseServers (id INT PRIMARY KEY, type VARCHAR(16) NOT NULL, host VARCHAR(255) NOT NULL, port INT NOT NULL,
    server_version VARCHAR(64) NULL, admin_login VARCHAR(64) NULL, admin_password VARCHAR(255) NULL);
CREATE TABLE hosting (dom_id INT PRIMARY KEY, sys_user_id INT NOT NULL,
    miva VARCHAR(8) NOT NULL DEFAULT 'false', fp VARCHAR(8) NOT NULL DEFAULT 'false', coldfusion VARCHAR(8) NOT NULL DEFAULT 'false',
    asp VARCHAR(8) NOT NULL DEFAULT 'false', perl VARCHAR(8) NOT NULL DEFAULT 'false', python VARCHAR(8) NOT NULL DEFAULT 'false',
    webstat VARCHAR(16) NOT NULL DEFAULT 'none', ssi VARCHAR(8) NOT NULL DEFAULT 'false', php VARCHAR(8) NOT NULL DEFAULT 'false',
    php_version VARCHAR(16) NULL, php_handler_type VARCHAR(32) NULL, asp_dot_net VARCHAR(8) NOT NULL DEFAULT 'false',
    managed_runtime_version VARCHAR(16) NULL);
CREATE TABLE Components (name VARCHAR(255) PRIMARY KEY, version VARCHAR(64) NOT NULL);
CREATE TABLE webapps (id INT PRIMARY KEY, domain_service_id INT NOT NULL);
CREATE TABLE DomainServices (id INT PRIMARY KEY, dom_id INT NOT NULL, type VARCHAR(16) NOT NULL, parameters_id INT NOT NULL DEFAULT 0);
CREATE TABLE `parameters` (id INT NOT NULL, parameter VARCHAR(255) NOT NULL, value VARCHAR(255) NULL);
CREATE TABLE dns_recs_t (id INT PRIMARY KEY, type VARCHAR(16) NOT NULL, opt VARCHAR(255) NOT NULL DEFAULT '');
CREATE TABLE dns_zone (id INT PRIMARY KEY);
CREATE TABLE dns_recs (id INT PRIMARY KEY, dns_zone_id INT NOT NULL, type VARCHAR(16) NOT NULL, opt VARCHAR(255) NOT NULL DEFAULT '');
CREATE TABLE mail (id INT PRIMARY KEY, dom_id INT NOT NULL, mail_name VARCHAR(255) NOT NULL);
CREATE TABLE sys_users (id INT PRIMARY KEY, login VARCHAR(64) NOT NULL, quota BIGINT NOT NULL DEFAULT 0);
CREATE TABLE dom_param (dom_id INT NOT NULL, param VARCHAR(255) NOT NULL, val VARCHAR(255) NULL);
CREATE TABLE web_users (id INT PRIMARY KEY, dom_id INT NOT NULL, sys_user_id INT NOT NULL);
CREATE TABLE ftp_users (id INT PRIMARY KEY, dom_id INT NOT NULL, sys_user_id INT NOT NULL);
CREATE TABLE fpse_users (id INT PRIMARY KEY, dom_id INT NOT NULL, sys_user_id INT NOT NULL);
CREATE TABLE domain_aliases (id INT PRIMARY KEY, dom_id INT NOT NULL);
CREATE TABLE maillists (id INT PRIMARY KEY, dom_id INT NOT NULL);
CREATE TABLE disk_usage (dom_id INT PRIMARY KEY,
    httpdocs BIGINT NOT NULL DEFAULT 0, httpsdocs BIGINT NOT NULL DEFAULT 0, subdomains BIGINT NOT NULL DEFAULT 0,
    web_users BIGINT NOT NULL DEFAULT 0, anonftp BIGINT NOT NULL DEFAULT 0, webapps BIGINT NOT NULL DEFAULT 0,
    mailboxes BIGINT NOT NULL DEFAULT 0, maillists BIGINT NOT NULL DEFAULT 0,
    mysql_dbases BIGINT NOT NULL DEFAULT 0, mssql_dbases BIGINT NOT NULL DEFAULT 0);
CREATE TABLE sa_conf (mailname VARCHAR(255) PRIMARY KEY, flt_enabled VARCHAR(16) NOT NULL DEFAULT '');
CREATE TABLE mn_param (mn_id INT NOT NULL, param VARCHAR(255) NOT NULL, val VARCHAR(255) NULL);

INSERT INTO clients (id, login, type, parent_id) VALUES (1, 'admin', 'admin', 0);
