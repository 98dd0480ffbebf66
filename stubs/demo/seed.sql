-- Demo warehouse for the BigQuery stand-in: the table "datasets" holds (project, dataset), and each
-- BigQuery table is a table named "project.dataset.table".
CREATE TABLE datasets (project TEXT NOT NULL, dataset TEXT NOT NULL, PRIMARY KEY (project, dataset));
INSERT INTO datasets VALUES ('demo-project', '500K_retail_demo_data'), ('demo-cache', 'cache_dataset');

CREATE TABLE "demo-project.500K_retail_demo_data.invoice_line" (invoice_no TEXT, stock_code TEXT, description TEXT, quantity INTEGER, unit_price REAL);
INSERT INTO "demo-project.500K_retail_demo_data.invoice_line" VALUES
    ('536365', '85123A', 'WHITE HANGING HEART T-LIGHT HOLDER', 6, 2.55),
    ('536365', '71053', 'WHITE METAL LANTERN', 6, 3.39),
    ('536366', '22633', 'HAND WARMER UNION JACK', 6, 1.85),
    ('536367', '84879', 'ASSORTED COLOUR BIRD ORNAMENT', 32, 1.69),
    ('536368', '22960', 'JAM MAKING SET WITH JARS', 6, 4.25);
