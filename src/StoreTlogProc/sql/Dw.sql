create table department_dim (department_key int not null primary key, department_name varchar(50), major_grouping varchar(50));
create table subdepartment_dim (subdepartment_key int not null primary key, department_key int, subdepartment_name varchar(50), department_key_upc_code varchar(13) null);
