create table product (upc varchar(13) not null primary key, departmentid smallint null);
create table product_type (product_type char(1) not null primary key, include_in_sales bit not null);
create table realtime_sales_summary (store_key int, record_type char(1), record_key char(13), trans_date datetime, trans_time datetime, record_description varchar(50), parent_record_key varchar(50), sort_key int, sales_dollar_amount decimal(12,2), customer_count decimal(12,2), item_count decimal(12,3), session_date datetime);
