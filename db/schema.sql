-- The databases and tables that kdcdata names, for all offices: one MariaDB stands in for every
-- office server of Task.Settings. Safe to load again: nothing that exists is touched.

create database if not exists personal;
create table if not exists personal.employees (id int auto_increment primary key, ssn varchar(11) not null, firstname varchar(64), lastname varchar(64), app_changed datetime null, unique key (ssn));
create table if not exists personal.handpunch (ssn varchar(11) not null, location int not null, code varchar(16), template blob, primary key (ssn, location));
create table if not exists personal.handpunch_signs (employee int not null, daterec datetime not null, location int, primary key (employee, daterec));
create table if not exists personal.trainings (id int auto_increment primary key, employee int, date datetime, title varchar(128), initial tinyint);
create table if not exists personal.dep_application (employee int not null, department int not null, training int null, training_date datetime null, primary key (employee, department));
create table if not exists personal.dep_enroll (id int auto_increment primary key, date datetime, employee int, department int);
create table if not exists personal.chart_items (id int auto_increment primary key, employee int, type int, done datetime null);
create table if not exists personal.chart_types (id int primary key, name varchar(64));
create table if not exists personal.languages (id int primary key, name varchar(64));
create table if not exists personal.marital (id int primary key, name varchar(64));
create table if not exists personal.cultures (id int primary key, name varchar(64));
create table if not exists personal.races (id int primary key, name varchar(64));

create database if not exists handpunch;
create table if not exists handpunch.new_users (ssn varchar(11) not null, template blob);
create table if not exists handpunch.signs (ssn varchar(11) not null, tm datetime not null, location int);
create table if not exists handpunch.personal__employees (ssn varchar(11) not null, code varchar(16), firstname varchar(64), lastname varchar(64), template blob);

create database if not exists docs;
create table if not exists docs.emp_photo (empcode varchar(11) primary key, photo mediumblob);

create database if not exists billing;
create table if not exists billing.eligibility_page (member varchar(12) not null, date date not null, status varchar(32), primary key (member, date));
create table if not exists billing.medicaid_providers (id int primary key, name varchar(128));

create database if not exists pss;
create table if not exists pss.clients (id int auto_increment primary key, medicaid varchar(12));
create table if not exists pss.client_notes (client int not null, date datetime, uid int not null, text text, primary key (client, uid));
create table if not exists pss.employees like personal.employees;
create table if not exists pss.personal__employees like personal.employees;
create table if not exists pss.personal__chart_items like personal.chart_items;
create table if not exists pss.personal__chart_types like personal.chart_types;
create table if not exists pss.personal__dep_enroll like personal.dep_enroll;
create table if not exists pss.personal__dep_application like personal.dep_application;
create table if not exists pss.personal__trainings like personal.trainings;
create table if not exists pss.personal__languages like personal.languages;
create table if not exists pss.personal__marital like personal.marital;
create table if not exists pss.personal__cultures like personal.cultures;
create table if not exists pss.personal__races like personal.races;
create table if not exists pss.adh__visits (date datetime, medicaid varchar(12));
create table if not exists pss.billing__eligibility like billing.eligibility_page;
create table if not exists pss.billing__medicaid_providers like billing.medicaid_providers;

create database if not exists telbelia;
create table if not exists telbelia.clients (id int auto_increment primary key, medicaid varchar(12));
create table if not exists telbelia.client_visits (id int auto_increment primary key, client int, date datetime, status int);
create database if not exists telbelia_ah;
create table if not exists telbelia_ah.clients like telbelia.clients;
create table if not exists telbelia_ah.client_visits like telbelia.client_visits;
create database if not exists telbelia_cl;
create table if not exists telbelia_cl.clients like telbelia.clients;
create table if not exists telbelia_cl.client_visits like telbelia.client_visits;
create database if not exists hdm;
create table if not exists hdm.clients like telbelia.clients;
create table if not exists hdm.billing__eligibility like billing.eligibility_page;
create database if not exists hdm_ah;
create table if not exists hdm_ah.clients like telbelia.clients;
create table if not exists hdm_ah.billing__eligibility like billing.eligibility_page;
create database if not exists mow;
create database if not exists mow_ah;

-- the message box of each office (Task.Settings' fourth field)
create table if not exists telbelia.outbox (id int auto_increment primary key, msg text, `to` varchar(32), daterec timestamp not null default current_timestamp, sent datetime null);
create table if not exists personal.outbox like telbelia.outbox;
create table if not exists pss.outbox like telbelia.outbox;
create table if not exists mow.outbox like telbelia.outbox;
create table if not exists hdm.outbox like telbelia.outbox;
create table if not exists hdm_ah.outbox like telbelia.outbox;
create table if not exists telbelia_ah.outbox like telbelia.outbox;
create table if not exists mow_ah.outbox like telbelia.outbox;
create table if not exists telbelia_cl.outbox like telbelia.outbox;
