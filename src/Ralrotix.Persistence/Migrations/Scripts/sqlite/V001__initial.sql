CREATE TABLE "tenants" (
    "id" TEXT NOT NULL CONSTRAINT "PK_tenants" PRIMARY KEY,
    "code" TEXT NOT NULL,
    "legal_name_ar" TEXT NOT NULL,
    "legal_name_en" TEXT NULL,
    "trade_name" TEXT NOT NULL,
    "commercial_registration" TEXT NULL,
    "vat_registered" INTEGER NOT NULL,
    "vat_number" TEXT NULL,
    "base_currency" TEXT NOT NULL,
    "default_language" TEXT NOT NULL,
    "logo_file_id" TEXT NULL,
    "address_building_number" TEXT NULL,
    "address_street_name" TEXT NULL,
    "address_district" TEXT NULL,
    "address_city" TEXT NULL,
    "address_postal_code" TEXT NULL,
    "address_additional_number" TEXT NULL,
    "address_country_code" TEXT NOT NULL,
    "status" INTEGER NOT NULL,
    "created_at" TEXT NOT NULL,
    "dual_approval_for_sensitive_operations" INTEGER NOT NULL,
    "allow_negative_stock" INTEGER NOT NULL,
    "defaults_version" INTEGER NOT NULL,
    "version" INTEGER NOT NULL
);


CREATE TABLE "account_mappings" (
    "id" TEXT NOT NULL CONSTRAINT "PK_account_mappings" PRIMARY KEY,
    "role" INTEGER NOT NULL,
    "account_id" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_account_mappings_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "accounts" (
    "id" TEXT NOT NULL CONSTRAINT "PK_accounts" PRIMARY KEY,
    "code" TEXT NOT NULL,
    "name_ar" TEXT NOT NULL,
    "name_en" TEXT NULL,
    "type" INTEGER NOT NULL,
    "parent_id" TEXT NULL,
    "level" INTEGER NOT NULL,
    "is_postable" INTEGER NOT NULL,
    "is_active" INTEGER NOT NULL,
    "is_system" INTEGER NOT NULL,
    "currency_code" TEXT NULL,
    "requires_cost_center" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_accounts_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "approval_requests" (
    "id" TEXT NOT NULL CONSTRAINT "PK_approval_requests" PRIMARY KEY,
    "operation" TEXT NOT NULL,
    "entity_type" TEXT NOT NULL,
    "entity_id" TEXT NOT NULL,
    "reason" TEXT NOT NULL,
    "requested_by" TEXT NOT NULL,
    "requested_at" TEXT NOT NULL,
    "expires_at" TEXT NOT NULL,
    "status" INTEGER NOT NULL,
    "decided_by" TEXT NULL,
    "decided_at" TEXT NULL,
    "decision_note" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_approval_requests_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "audit_logs" (
    "id" TEXT NOT NULL CONSTRAINT "PK_audit_logs" PRIMARY KEY,
    "sequence" INTEGER NOT NULL,
    "occurred_at" TEXT NOT NULL,
    "user_id" TEXT NULL,
    "action" TEXT NOT NULL,
    "entity_type" TEXT NOT NULL,
    "entity_id" TEXT NULL,
    "data_json" TEXT NULL,
    "previous_hash" TEXT NULL,
    "hash" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_audit_logs_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "bank_accounts" (
    "id" TEXT NOT NULL CONSTRAINT "PK_bank_accounts" PRIMARY KEY,
    "account_id" TEXT NOT NULL,
    "name" TEXT NOT NULL,
    "bank_name" TEXT NULL,
    "account_number" TEXT NULL,
    "iban" TEXT NULL,
    "is_active" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_bank_accounts_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "bank_reconciliations" (
    "id" TEXT NOT NULL CONSTRAINT "PK_bank_reconciliations" PRIMARY KEY,
    "number" TEXT NOT NULL,
    "bank_account_id" TEXT NOT NULL,
    "account_id" TEXT NOT NULL,
    "statement_date" TEXT NOT NULL,
    "statement_balance" TEXT NOT NULL,
    "status" INTEGER NOT NULL,
    "created_at" TEXT NOT NULL,
    "created_by" TEXT NOT NULL,
    "completed_at" TEXT NULL,
    "completed_by" TEXT NULL,
    "book_balance" TEXT NULL,
    "notes" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_bank_reconciliations_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "branches" (
    "id" TEXT NOT NULL CONSTRAINT "PK_branches" PRIMARY KEY,
    "code" TEXT NOT NULL,
    "name_ar" TEXT NOT NULL,
    "name_en" TEXT NULL,
    "is_main" INTEGER NOT NULL,
    "is_active" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_branches_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "cost_centers" (
    "id" TEXT NOT NULL CONSTRAINT "PK_cost_centers" PRIMARY KEY,
    "code" TEXT NOT NULL,
    "name_ar" TEXT NOT NULL,
    "name_en" TEXT NULL,
    "is_active" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_cost_centers_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "customers" (
    "id" TEXT NOT NULL CONSTRAINT "PK_customers" PRIMARY KEY,
    "credit_limit" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    "code" TEXT NOT NULL,
    "name_ar" TEXT NOT NULL,
    "name_en" TEXT NULL,
    "vat_number" TEXT NULL,
    "commercial_registration" TEXT NULL,
    "phone" TEXT NULL,
    "email" TEXT NULL,
    "address_building_number" TEXT NULL,
    "address_street_name" TEXT NULL,
    "address_district" TEXT NULL,
    "address_city" TEXT NULL,
    "address_postal_code" TEXT NULL,
    "address_additional_number" TEXT NULL,
    "address_country_code" TEXT NOT NULL,
    "payment_terms_days" INTEGER NOT NULL,
    "is_active" INTEGER NOT NULL,
    "notes" TEXT NULL,
    "created_at" TEXT NOT NULL,
    CONSTRAINT "FK_customers_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "depreciation_runs" (
    "id" TEXT NOT NULL CONSTRAINT "PK_depreciation_runs" PRIMARY KEY,
    "number" TEXT NOT NULL,
    "period_end" TEXT NOT NULL,
    "total" TEXT NOT NULL,
    "journal_entry_id" TEXT NULL,
    "is_cancelled" INTEGER NOT NULL,
    "reversal_entry_id" TEXT NULL,
    "created_at" TEXT NOT NULL,
    "created_by" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_depreciation_runs_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "einvoice_devices" (
    "id" TEXT NOT NULL CONSTRAINT "PK_einvoice_devices" PRIMARY KEY,
    "environment" INTEGER NOT NULL,
    "common_name" TEXT NOT NULL,
    "serial_number" TEXT NOT NULL,
    "organization_unit" TEXT NOT NULL,
    "invoice_types" TEXT NOT NULL,
    "location" TEXT NOT NULL,
    "industry" TEXT NOT NULL,
    "private_key_pem" TEXT NOT NULL,
    "csr_pem" TEXT NOT NULL,
    "compliance_token" TEXT NULL,
    "compliance_secret" TEXT NULL,
    "compliance_request_id" TEXT NULL,
    "compliance_passed" TEXT NULL,
    "production_token" TEXT NULL,
    "production_secret" TEXT NULL,
    "certificate_expires_at" TEXT NULL,
    "status" INTEGER NOT NULL,
    "last_icv" INTEGER NOT NULL,
    "last_hash" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "activated_at" TEXT NULL,
    "hold_reason" TEXT NULL,
    "hold_since" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_einvoice_devices_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "einvoice_documents" (
    "id" TEXT NOT NULL CONSTRAINT "PK_einvoice_documents" PRIMARY KEY,
    "device_id" TEXT NOT NULL,
    "kind" INTEGER NOT NULL,
    "document_id" TEXT NOT NULL,
    "document_number" TEXT NOT NULL,
    "issue_date" TEXT NOT NULL,
    "simplified" INTEGER NOT NULL,
    "resubmission_of" TEXT NULL,
    "invoice_uuid" TEXT NOT NULL,
    "icv" INTEGER NOT NULL,
    "pih" TEXT NOT NULL,
    "invoice_hash" TEXT NOT NULL,
    "xml" TEXT NOT NULL,
    "qr" TEXT NOT NULL,
    "total" TEXT NOT NULL,
    "tax" TEXT NOT NULL,
    "status" INTEGER NOT NULL,
    "messages" TEXT NULL,
    "attempts" INTEGER NOT NULL,
    "submitted_at" TEXT NULL,
    "cleared_xml" TEXT NULL,
    "created_at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_einvoice_documents_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "employees" (
    "id" TEXT NOT NULL CONSTRAINT "PK_employees" PRIMARY KEY,
    "code" TEXT NOT NULL,
    "name" TEXT NOT NULL,
    "id_number" TEXT NULL,
    "nationality" TEXT NULL,
    "job_title" TEXT NULL,
    "department" TEXT NULL,
    "hire_date" TEXT NOT NULL,
    "end_date" TEXT NULL,
    "basic_salary" TEXT NOT NULL,
    "housing_allowance" TEXT NOT NULL,
    "transport_allowance" TEXT NOT NULL,
    "other_allowance" TEXT NOT NULL,
    "gosi" INTEGER NOT NULL,
    "payment_method" INTEGER NOT NULL,
    "iban" TEXT NULL,
    "bank_name" TEXT NULL,
    "phone" TEXT NULL,
    "is_active" INTEGER NOT NULL,
    "notes" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_employees_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fiscal_years" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fiscal_years" PRIMARY KEY,
    "name" TEXT NOT NULL,
    "start_date" TEXT NOT NULL,
    "end_date" TEXT NOT NULL,
    "status" INTEGER NOT NULL,
    "closed_at" TEXT NULL,
    "closed_by" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fiscal_years_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fixed_assets" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fixed_assets" PRIMARY KEY,
    "number" TEXT NOT NULL,
    "name" TEXT NOT NULL,
    "category" TEXT NULL,
    "serial_number" TEXT NULL,
    "location" TEXT NULL,
    "asset_account_id" TEXT NOT NULL,
    "accumulated_account_id" TEXT NOT NULL,
    "expense_account_id" TEXT NOT NULL,
    "acquisition_date" TEXT NOT NULL,
    "depreciation_start" TEXT NOT NULL,
    "cost" TEXT NOT NULL,
    "salvage_value" TEXT NOT NULL,
    "useful_life_months" INTEGER NOT NULL,
    "accumulated_depreciation" TEXT NOT NULL,
    "depreciated_through" TEXT NULL,
    "status" INTEGER NOT NULL,
    "acquisition_entry_id" TEXT NULL,
    "disposed_on" TEXT NULL,
    "disposal_proceeds" TEXT NULL,
    "disposal_gain_loss" TEXT NULL,
    "disposal_entry_id" TEXT NULL,
    "notes" TEXT NULL,
    "created_at" TEXT NOT NULL,
    "created_by" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fixed_assets_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fs_branch_settings" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fs_branch_settings" PRIMARY KEY,
    "branch_id" TEXT NOT NULL,
    "business_type" INTEGER NOT NULL,
    "tables_enabled" INTEGER NOT NULL,
    "kitchen_enabled" INTEGER NOT NULL,
    "pre_orders_enabled" INTEGER NOT NULL,
    "delivery_enabled" INTEGER NOT NULL,
    "dine_in_pay_timing" INTEGER NOT NULL,
    "receipt_header" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fs_branch_settings_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fs_category_modifier_groups" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fs_category_modifier_groups" PRIMARY KEY,
    "category_id" TEXT NOT NULL,
    "group_id" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fs_category_modifier_groups_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fs_item_modifier_groups" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fs_item_modifier_groups" PRIMARY KEY,
    "product_id" TEXT NOT NULL,
    "group_id" TEXT NOT NULL,
    "sort_order" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fs_item_modifier_groups_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fs_kitchen_tickets" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fs_kitchen_tickets" PRIMARY KEY,
    "order_id" TEXT NOT NULL,
    "station_id" TEXT NOT NULL,
    "sequence" INTEGER NOT NULL,
    "kind" INTEGER NOT NULL,
    "content" TEXT NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "acknowledged_at" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fs_kitchen_tickets_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fs_menu_items" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fs_menu_items" PRIMARY KEY,
    "product_id" TEXT NOT NULL,
    "station_id" TEXT NULL,
    "prep_mode" INTEGER NOT NULL,
    "is_available" INTEGER NOT NULL,
    "on_menu" INTEGER NOT NULL,
    "sort_order" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fs_menu_items_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fs_modifier_groups" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fs_modifier_groups" PRIMARY KEY,
    "name" TEXT NOT NULL,
    "min_select" INTEGER NOT NULL,
    "max_select" INTEGER NOT NULL,
    "sort_order" INTEGER NOT NULL,
    "is_archived" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fs_modifier_groups_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fs_modifier_options" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fs_modifier_options" PRIMARY KEY,
    "group_id" TEXT NOT NULL,
    "name" TEXT NOT NULL,
    "price_delta" TEXT NOT NULL,
    "size_factor" TEXT NOT NULL,
    "sort_order" INTEGER NOT NULL,
    "is_active" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fs_modifier_options_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fs_option_ingredients" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fs_option_ingredients" PRIMARY KEY,
    "option_id" TEXT NOT NULL,
    "ingredient_id" TEXT NOT NULL,
    "quantity_delta" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fs_option_ingredients_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fs_order_events" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fs_order_events" PRIMARY KEY,
    "order_id" TEXT NOT NULL,
    "action" TEXT NOT NULL,
    "details" TEXT NULL,
    "user_id" TEXT NOT NULL,
    "at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fs_order_events_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fs_order_payments" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fs_order_payments" PRIMARY KEY,
    "order_id" TEXT NOT NULL,
    "invoice_id" TEXT NOT NULL,
    "seq" INTEGER NOT NULL,
    "is_card" INTEGER NOT NULL,
    "amount" TEXT NOT NULL,
    "tendered" TEXT NOT NULL,
    "at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fs_order_payments_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fs_orders" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fs_orders" PRIMARY KEY,
    "number" TEXT NOT NULL,
    "branch_id" TEXT NOT NULL,
    "warehouse_id" TEXT NOT NULL,
    "service_type" INTEGER NOT NULL,
    "table_id" TEXT NULL,
    "pickup_number" INTEGER NOT NULL,
    "business_date" TEXT NOT NULL,
    "shift_id" TEXT NULL,
    "customer_name" TEXT NULL,
    "customer_phone" TEXT NULL,
    "delivery_address" TEXT NULL,
    "notes" TEXT NULL,
    "status" INTEGER NOT NULL,
    "document_discount" TEXT NOT NULL,
    "discount_invoiced" TEXT NOT NULL,
    "idempotency_key" TEXT NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "closed_at" TEXT NULL,
    "cancel_reason" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fs_orders_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fs_pre_orders" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fs_pre_orders" PRIMARY KEY,
    "number" TEXT NOT NULL,
    "branch_id" TEXT NOT NULL,
    "warehouse_id" TEXT NOT NULL,
    "customer_id" TEXT NOT NULL,
    "customer_name" TEXT NOT NULL,
    "phone" TEXT NULL,
    "due_at" TEXT NOT NULL,
    "specs" TEXT NULL,
    "status" INTEGER NOT NULL,
    "lines_json" TEXT NOT NULL,
    "total" TEXT NOT NULL,
    "paid" TEXT NOT NULL,
    "invoice_id" TEXT NULL,
    "invoice_number" TEXT NULL,
    "idempotency_key" TEXT NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "cancel_reason" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fs_pre_orders_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fs_production_batches" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fs_production_batches" PRIMARY KEY,
    "number" TEXT NOT NULL,
    "product_id" TEXT NOT NULL,
    "warehouse_id" TEXT NOT NULL,
    "date" TEXT NOT NULL,
    "quantity" TEXT NOT NULL,
    "cost" TEXT NOT NULL,
    "expiry_date" TEXT NULL,
    "notes" TEXT NULL,
    "idempotency_key" TEXT NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fs_production_batches_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fs_recipe_lines" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fs_recipe_lines" PRIMARY KEY,
    "product_id" TEXT NOT NULL,
    "ingredient_id" TEXT NOT NULL,
    "quantity" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fs_recipe_lines_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fs_stations" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fs_stations" PRIMARY KEY,
    "code" TEXT NOT NULL,
    "name" TEXT NOT NULL,
    "sort_order" INTEGER NOT NULL,
    "is_active" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fs_stations_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fs_tables" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fs_tables" PRIMARY KEY,
    "branch_id" TEXT NOT NULL,
    "name" TEXT NOT NULL,
    "area" TEXT NULL,
    "seats" INTEGER NOT NULL,
    "sort_order" INTEGER NOT NULL,
    "is_active" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fs_tables_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "grocery_expiry_batches" (
    "id" TEXT NOT NULL CONSTRAINT "PK_grocery_expiry_batches" PRIMARY KEY,
    "product_id" TEXT NOT NULL,
    "warehouse_id" TEXT NOT NULL,
    "batch_no" TEXT NULL,
    "expiry_date" TEXT NOT NULL,
    "quantity" TEXT NOT NULL,
    "source_type" TEXT NOT NULL,
    "source_id" TEXT NULL,
    "reference" TEXT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_grocery_expiry_batches_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "grocery_held_carts" (
    "id" TEXT NOT NULL CONSTRAINT "PK_grocery_held_carts" PRIMARY KEY,
    "user_id" TEXT NOT NULL,
    "label" TEXT NOT NULL,
    "lines_json" TEXT NOT NULL,
    "total" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_grocery_held_carts_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "grocery_product_settings" (
    "id" TEXT NOT NULL CONSTRAINT "PK_grocery_product_settings" PRIMARY KEY,
    "product_id" TEXT NOT NULL,
    "tracks_expiry" INTEGER NOT NULL,
    "expiry_alert_days" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_grocery_product_settings_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "journal_entries" (
    "id" TEXT NOT NULL CONSTRAINT "PK_journal_entries" PRIMARY KEY,
    "number" TEXT NULL,
    "document_date" TEXT NOT NULL,
    "posting_date" TEXT NOT NULL,
    "status" INTEGER NOT NULL,
    "source" INTEGER NOT NULL,
    "source_id" TEXT NULL,
    "reference" TEXT NULL,
    "description" TEXT NOT NULL,
    "currency_code" TEXT NOT NULL,
    "base_currency_code" TEXT NOT NULL,
    "exchange_rate" TEXT NOT NULL,
    "branch_id" TEXT NULL,
    "fiscal_period_id" TEXT NULL,
    "idempotency_key" TEXT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "posted_by" TEXT NULL,
    "posted_at" TEXT NULL,
    "reversal_of_id" TEXT NULL,
    "reversed_by_id" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_journal_entries_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "number_sequences" (
    "id" TEXT NOT NULL CONSTRAINT "PK_number_sequences" PRIMARY KEY,
    "seq_key" TEXT NOT NULL,
    "next_value" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_number_sequences_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "payroll_runs" (
    "id" TEXT NOT NULL CONSTRAINT "PK_payroll_runs" PRIMARY KEY,
    "number" TEXT NOT NULL,
    "period_start" TEXT NOT NULL,
    "period_end" TEXT NOT NULL,
    "status" INTEGER NOT NULL,
    "journal_entry_id" TEXT NULL,
    "payment_entry_id" TEXT NULL,
    "reversal_entry_id" TEXT NULL,
    "paid_on" TEXT NULL,
    "notes" TEXT NULL,
    "created_at" TEXT NOT NULL,
    "created_by" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_payroll_runs_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "pos_cash_movements" (
    "id" TEXT NOT NULL CONSTRAINT "PK_pos_cash_movements" PRIMARY KEY,
    "shift_id" TEXT NOT NULL,
    "direction" INTEGER NOT NULL,
    "amount" TEXT NOT NULL,
    "reason" TEXT NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_pos_cash_movements_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "pos_shifts" (
    "id" TEXT NOT NULL CONSTRAINT "PK_pos_shifts" PRIMARY KEY,
    "number" TEXT NOT NULL,
    "user_id" TEXT NOT NULL,
    "user_name" TEXT NOT NULL,
    "branch_id" TEXT NOT NULL,
    "warehouse_id" TEXT NOT NULL,
    "status" INTEGER NOT NULL,
    "opened_at" TEXT NOT NULL,
    "opening_float" TEXT NOT NULL,
    "closed_at" TEXT NULL,
    "closed_by" TEXT NULL,
    "counted_cash" TEXT NULL,
    "expected_cash" TEXT NULL,
    "difference" TEXT NULL,
    "cash_sales" TEXT NOT NULL,
    "card_sales" TEXT NOT NULL,
    "bank_sales" TEXT NOT NULL,
    "credit_sales" TEXT NOT NULL,
    "cash_refunds" TEXT NOT NULL,
    "other_refunds" TEXT NOT NULL,
    "invoice_count" INTEGER NOT NULL,
    "return_count" INTEGER NOT NULL,
    "cash_in" TEXT NOT NULL,
    "cash_out" TEXT NOT NULL,
    "difference_journal_id" TEXT NULL,
    "notes" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_pos_shifts_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "print_settings" (
    "id" TEXT NOT NULL CONSTRAINT "PK_print_settings" PRIMARY KEY,
    "template" INTEGER NOT NULL,
    "accent_color" TEXT NOT NULL,
    "logo" BLOB NULL,
    "footer_text" TEXT NULL,
    "bank_details" TEXT NULL,
    "show_amount_in_words" INTEGER NOT NULL,
    "show_signatures" INTEGER NOT NULL,
    "updated_at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_print_settings_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "product_categories" (
    "id" TEXT NOT NULL CONSTRAINT "PK_product_categories" PRIMARY KEY,
    "code" TEXT NOT NULL,
    "name_ar" TEXT NOT NULL,
    "name_en" TEXT NULL,
    "is_active" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_product_categories_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "product_images" (
    "id" TEXT NOT NULL CONSTRAINT "PK_product_images" PRIMARY KEY,
    "product_id" TEXT NOT NULL,
    "content" BLOB NOT NULL,
    "content_type" TEXT NOT NULL,
    "updated_at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_product_images_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "product_packagings" (
    "id" TEXT NOT NULL CONSTRAINT "PK_product_packagings" PRIMARY KEY,
    "product_id" TEXT NOT NULL,
    "unit_id" TEXT NOT NULL,
    "factor" TEXT NOT NULL,
    "barcode" TEXT NULL,
    "sale_price" TEXT NOT NULL,
    "is_active" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_product_packagings_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "products" (
    "id" TEXT NOT NULL CONSTRAINT "PK_products" PRIMARY KEY,
    "code" TEXT NOT NULL,
    "name_ar" TEXT NOT NULL,
    "name_en" TEXT NULL,
    "type" INTEGER NOT NULL,
    "category_id" TEXT NULL,
    "unit_id" TEXT NOT NULL,
    "sale_price" TEXT NOT NULL,
    "wholesale_price" TEXT NULL,
    "price_includes_tax" INTEGER NOT NULL,
    "tax_code_id" TEXT NOT NULL,
    "reorder_level" TEXT NULL,
    "is_active" INTEGER NOT NULL,
    "description" TEXT NULL,
    "created_at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_products_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "projects" (
    "id" TEXT NOT NULL CONSTRAINT "PK_projects" PRIMARY KEY,
    "code" TEXT NOT NULL,
    "name_ar" TEXT NOT NULL,
    "name_en" TEXT NULL,
    "is_active" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_projects_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "purchase_invoices" (
    "id" TEXT NOT NULL CONSTRAINT "PK_purchase_invoices" PRIMARY KEY,
    "supplier_id" TEXT NOT NULL,
    "supplier_name" TEXT NOT NULL,
    "supplier_invoice_number" TEXT NOT NULL,
    "due_date" TEXT NULL,
    "purchase_order_id" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    "number" TEXT NOT NULL,
    "issue_date" TEXT NOT NULL,
    "branch_id" TEXT NOT NULL,
    "warehouse_id" TEXT NOT NULL,
    "settlement" INTEGER NOT NULL,
    "total_gross" TEXT NOT NULL,
    "total_line_discount" TEXT NOT NULL,
    "document_discount" TEXT NOT NULL,
    "total_net" TEXT NOT NULL,
    "total_tax" TEXT NOT NULL,
    "grand_total" TEXT NOT NULL,
    "notes" TEXT NULL,
    "journal_entry_id" TEXT NULL,
    "idempotency_key" TEXT NOT NULL,
    "status" INTEGER NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "cancelled_at" TEXT NULL,
    "cancelled_by" TEXT NULL,
    "cancel_reason" TEXT NULL,
    "replaced_by_id" TEXT NULL,
    "replaces_id" TEXT NULL,
    CONSTRAINT "FK_purchase_invoices_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "purchase_orders" (
    "id" TEXT NOT NULL CONSTRAINT "PK_purchase_orders" PRIMARY KEY,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    "number" TEXT NOT NULL,
    "issue_date" TEXT NOT NULL,
    "branch_id" TEXT NOT NULL,
    "warehouse_id" TEXT NOT NULL,
    "settlement" INTEGER NOT NULL,
    "total_gross" TEXT NOT NULL,
    "total_line_discount" TEXT NOT NULL,
    "document_discount" TEXT NOT NULL,
    "total_net" TEXT NOT NULL,
    "total_tax" TEXT NOT NULL,
    "grand_total" TEXT NOT NULL,
    "notes" TEXT NULL,
    "journal_entry_id" TEXT NULL,
    "idempotency_key" TEXT NOT NULL,
    "status" INTEGER NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "cancelled_at" TEXT NULL,
    "cancelled_by" TEXT NULL,
    "cancel_reason" TEXT NULL,
    "replaced_by_id" TEXT NULL,
    "replaces_id" TEXT NULL,
    "party_id" TEXT NULL,
    "party_name" TEXT NULL,
    "party_vat_number" TEXT NULL,
    "delivery_date" TEXT NULL,
    "converted_invoice_id" TEXT NULL,
    "converted_number" TEXT NULL,
    CONSTRAINT "FK_purchase_orders_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "purchase_returns" (
    "id" TEXT NOT NULL CONSTRAINT "PK_purchase_returns" PRIMARY KEY,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    "number" TEXT NOT NULL,
    "issue_date" TEXT NOT NULL,
    "original_invoice_id" TEXT NOT NULL,
    "original_number" TEXT NOT NULL,
    "party_id" TEXT NULL,
    "party_name" TEXT NOT NULL,
    "party_vat_number" TEXT NULL,
    "branch_id" TEXT NOT NULL,
    "warehouse_id" TEXT NOT NULL,
    "settlement" INTEGER NOT NULL,
    "total_net" TEXT NOT NULL,
    "total_tax" TEXT NOT NULL,
    "grand_total" TEXT NOT NULL,
    "total_cost" TEXT NOT NULL,
    "reason" TEXT NULL,
    "notes" TEXT NULL,
    "journal_entry_id" TEXT NULL,
    "cost_journal_entry_id" TEXT NULL,
    "status" INTEGER NOT NULL,
    "idempotency_key" TEXT NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    CONSTRAINT "FK_purchase_returns_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "quotations" (
    "id" TEXT NOT NULL CONSTRAINT "PK_quotations" PRIMARY KEY,
    "customer_id" TEXT NULL,
    "customer_name" TEXT NOT NULL,
    "customer_vat_number" TEXT NULL,
    "valid_until" TEXT NULL,
    "converted_invoice_id" TEXT NULL,
    "converted_number" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    "number" TEXT NOT NULL,
    "issue_date" TEXT NOT NULL,
    "branch_id" TEXT NOT NULL,
    "warehouse_id" TEXT NOT NULL,
    "settlement" INTEGER NOT NULL,
    "total_gross" TEXT NOT NULL,
    "total_line_discount" TEXT NOT NULL,
    "document_discount" TEXT NOT NULL,
    "total_net" TEXT NOT NULL,
    "total_tax" TEXT NOT NULL,
    "grand_total" TEXT NOT NULL,
    "notes" TEXT NULL,
    "journal_entry_id" TEXT NULL,
    "idempotency_key" TEXT NOT NULL,
    "status" INTEGER NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "cancelled_at" TEXT NULL,
    "cancelled_by" TEXT NULL,
    "cancel_reason" TEXT NULL,
    "replaced_by_id" TEXT NULL,
    "replaces_id" TEXT NULL,
    CONSTRAINT "FK_quotations_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "roles" (
    "id" TEXT NOT NULL CONSTRAINT "PK_roles" PRIMARY KEY,
    "code" TEXT NOT NULL,
    "name_ar" TEXT NOT NULL,
    "name_en" TEXT NULL,
    "is_system" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_roles_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "sales_debit_notes" (
    "id" TEXT NOT NULL CONSTRAINT "PK_sales_debit_notes" PRIMARY KEY,
    "number" TEXT NOT NULL,
    "debit_type" INTEGER NOT NULL,
    "issue_date" TEXT NOT NULL,
    "original_invoice_id" TEXT NOT NULL,
    "original_number" TEXT NOT NULL,
    "party_id" TEXT NULL,
    "party_name" TEXT NULL,
    "party_vat_number" TEXT NULL,
    "branch_id" TEXT NOT NULL,
    "warehouse_id" TEXT NULL,
    "settlement" INTEGER NOT NULL,
    "status" INTEGER NOT NULL,
    "total_net" TEXT NOT NULL,
    "total_tax" TEXT NOT NULL,
    "grand_total" TEXT NOT NULL,
    "total_cost" TEXT NOT NULL,
    "reason" TEXT NOT NULL,
    "notes" TEXT NULL,
    "journal_entry_id" TEXT NULL,
    "cost_journal_entry_id" TEXT NULL,
    "idempotency_key" TEXT NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_sales_debit_notes_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "sales_invoices" (
    "id" TEXT NOT NULL CONSTRAINT "PK_sales_invoices" PRIMARY KEY,
    "kind" INTEGER NOT NULL,
    "due_date" TEXT NULL,
    "customer_id" TEXT NULL,
    "customer_name" TEXT NULL,
    "customer_vat_number" TEXT NULL,
    "total_cost" TEXT NOT NULL,
    "cost_journal_entry_id" TEXT NULL,
    "quotation_id" TEXT NULL,
    "sales_order_id" TEXT NULL,
    "pos_shift_id" TEXT NULL,
    "paid_cash" TEXT NULL,
    "paid_card" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    "number" TEXT NOT NULL,
    "issue_date" TEXT NOT NULL,
    "branch_id" TEXT NOT NULL,
    "warehouse_id" TEXT NOT NULL,
    "settlement" INTEGER NOT NULL,
    "total_gross" TEXT NOT NULL,
    "total_line_discount" TEXT NOT NULL,
    "document_discount" TEXT NOT NULL,
    "total_net" TEXT NOT NULL,
    "total_tax" TEXT NOT NULL,
    "grand_total" TEXT NOT NULL,
    "notes" TEXT NULL,
    "journal_entry_id" TEXT NULL,
    "idempotency_key" TEXT NOT NULL,
    "status" INTEGER NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "cancelled_at" TEXT NULL,
    "cancelled_by" TEXT NULL,
    "cancel_reason" TEXT NULL,
    "replaced_by_id" TEXT NULL,
    "replaces_id" TEXT NULL,
    CONSTRAINT "FK_sales_invoices_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "sales_orders" (
    "id" TEXT NOT NULL CONSTRAINT "PK_sales_orders" PRIMARY KEY,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    "number" TEXT NOT NULL,
    "issue_date" TEXT NOT NULL,
    "branch_id" TEXT NOT NULL,
    "warehouse_id" TEXT NOT NULL,
    "settlement" INTEGER NOT NULL,
    "total_gross" TEXT NOT NULL,
    "total_line_discount" TEXT NOT NULL,
    "document_discount" TEXT NOT NULL,
    "total_net" TEXT NOT NULL,
    "total_tax" TEXT NOT NULL,
    "grand_total" TEXT NOT NULL,
    "notes" TEXT NULL,
    "journal_entry_id" TEXT NULL,
    "idempotency_key" TEXT NOT NULL,
    "status" INTEGER NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "cancelled_at" TEXT NULL,
    "cancelled_by" TEXT NULL,
    "cancel_reason" TEXT NULL,
    "replaced_by_id" TEXT NULL,
    "replaces_id" TEXT NULL,
    "party_id" TEXT NULL,
    "party_name" TEXT NULL,
    "party_vat_number" TEXT NULL,
    "delivery_date" TEXT NULL,
    "converted_invoice_id" TEXT NULL,
    "converted_number" TEXT NULL,
    CONSTRAINT "FK_sales_orders_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "sales_returns" (
    "id" TEXT NOT NULL CONSTRAINT "PK_sales_returns" PRIMARY KEY,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    "number" TEXT NOT NULL,
    "issue_date" TEXT NOT NULL,
    "original_invoice_id" TEXT NOT NULL,
    "original_number" TEXT NOT NULL,
    "party_id" TEXT NULL,
    "party_name" TEXT NOT NULL,
    "party_vat_number" TEXT NULL,
    "branch_id" TEXT NOT NULL,
    "warehouse_id" TEXT NOT NULL,
    "settlement" INTEGER NOT NULL,
    "total_net" TEXT NOT NULL,
    "total_tax" TEXT NOT NULL,
    "grand_total" TEXT NOT NULL,
    "total_cost" TEXT NOT NULL,
    "reason" TEXT NULL,
    "notes" TEXT NULL,
    "journal_entry_id" TEXT NULL,
    "cost_journal_entry_id" TEXT NULL,
    "pos_shift_id" TEXT NULL,
    "status" INTEGER NOT NULL,
    "idempotency_key" TEXT NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    CONSTRAINT "FK_sales_returns_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "stock_balances" (
    "id" TEXT NOT NULL CONSTRAINT "PK_stock_balances" PRIMARY KEY,
    "product_id" TEXT NOT NULL,
    "warehouse_id" TEXT NOT NULL,
    "quantity" TEXT NOT NULL,
    "total_value" TEXT NOT NULL,
    "average_cost" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_stock_balances_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "stock_counts" (
    "id" TEXT NOT NULL CONSTRAINT "PK_stock_counts" PRIMARY KEY,
    "number" TEXT NOT NULL,
    "date" TEXT NOT NULL,
    "warehouse_id" TEXT NOT NULL,
    "total_gain" TEXT NOT NULL,
    "total_loss" TEXT NOT NULL,
    "journal_entry_id" TEXT NULL,
    "notes" TEXT NULL,
    "idempotency_key" TEXT NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_stock_counts_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "stock_movements" (
    "id" TEXT NOT NULL CONSTRAINT "PK_stock_movements" PRIMARY KEY,
    "product_id" TEXT NOT NULL,
    "warehouse_id" TEXT NOT NULL,
    "date" TEXT NOT NULL,
    "type" INTEGER NOT NULL,
    "quantity_in" TEXT NOT NULL,
    "quantity_out" TEXT NOT NULL,
    "unit_cost" TEXT NOT NULL,
    "cost_amount" TEXT NOT NULL,
    "balance_after" TEXT NOT NULL,
    "source_type" TEXT NOT NULL,
    "source_id" TEXT NULL,
    "reference" TEXT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_stock_movements_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "stock_transfers" (
    "id" TEXT NOT NULL CONSTRAINT "PK_stock_transfers" PRIMARY KEY,
    "number" TEXT NOT NULL,
    "date" TEXT NOT NULL,
    "from_warehouse_id" TEXT NOT NULL,
    "to_warehouse_id" TEXT NOT NULL,
    "total_value" TEXT NOT NULL,
    "notes" TEXT NULL,
    "idempotency_key" TEXT NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_stock_transfers_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "suppliers" (
    "id" TEXT NOT NULL CONSTRAINT "PK_suppliers" PRIMARY KEY,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    "code" TEXT NOT NULL,
    "name_ar" TEXT NOT NULL,
    "name_en" TEXT NULL,
    "vat_number" TEXT NULL,
    "commercial_registration" TEXT NULL,
    "phone" TEXT NULL,
    "email" TEXT NULL,
    "address_building_number" TEXT NULL,
    "address_street_name" TEXT NULL,
    "address_district" TEXT NULL,
    "address_city" TEXT NULL,
    "address_postal_code" TEXT NULL,
    "address_additional_number" TEXT NULL,
    "address_country_code" TEXT NOT NULL,
    "payment_terms_days" INTEGER NOT NULL,
    "is_active" INTEGER NOT NULL,
    "notes" TEXT NULL,
    "created_at" TEXT NOT NULL,
    CONSTRAINT "FK_suppliers_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "tax_codes" (
    "id" TEXT NOT NULL CONSTRAINT "PK_tax_codes" PRIMARY KEY,
    "code" TEXT NOT NULL,
    "name_ar" TEXT NOT NULL,
    "name_en" TEXT NULL,
    "category" INTEGER NOT NULL,
    "rate_percent" TEXT NOT NULL,
    "exemption_reason_code" TEXT NULL,
    "exemption_reason_ar" TEXT NULL,
    "effective_from" TEXT NOT NULL,
    "effective_to" TEXT NULL,
    "is_active" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_tax_codes_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "units" (
    "id" TEXT NOT NULL CONSTRAINT "PK_units" PRIMARY KEY,
    "code" TEXT NOT NULL,
    "name_ar" TEXT NOT NULL,
    "name_en" TEXT NULL,
    "is_active" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_units_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "users" (
    "id" TEXT NOT NULL CONSTRAINT "PK_users" PRIMARY KEY,
    "user_name" TEXT NOT NULL,
    "display_name" TEXT NOT NULL,
    "email" TEXT NULL,
    "phone" TEXT NULL,
    "password_hash" TEXT NOT NULL,
    "is_active" INTEGER NOT NULL,
    "failed_login_count" INTEGER NOT NULL,
    "lockout_end_utc" TEXT NULL,
    "last_login_utc" TEXT NULL,
    "mfa_enabled" INTEGER NOT NULL,
    "created_at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_users_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "vehicles" (
    "id" TEXT NOT NULL CONSTRAINT "PK_vehicles" PRIMARY KEY,
    "customer_id" TEXT NOT NULL,
    "is_active" INTEGER NOT NULL,
    "plate_key" TEXT NOT NULL,
    "plate_number" TEXT NULL,
    "vin" TEXT NULL,
    "make" TEXT NOT NULL,
    "model" TEXT NOT NULL,
    "year" INTEGER NULL,
    "color" TEXT NULL,
    "last_odometer" INTEGER NULL,
    "notes" TEXT NULL,
    "created_at" TEXT NOT NULL,
    "updated_at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_vehicles_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "vouchers" (
    "id" TEXT NOT NULL CONSTRAINT "PK_vouchers" PRIMARY KEY,
    "number" TEXT NOT NULL,
    "direction" INTEGER NOT NULL,
    "date" TEXT NOT NULL,
    "method" INTEGER NOT NULL,
    "target" INTEGER NOT NULL,
    "party_id" TEXT NULL,
    "party_name" TEXT NULL,
    "account_id" TEXT NULL,
    "amount" TEXT NOT NULL,
    "status" INTEGER NOT NULL,
    "vat_amount" TEXT NOT NULL,
    "description" TEXT NOT NULL,
    "reference" TEXT NULL,
    "journal_entry_id" TEXT NULL,
    "idempotency_key" TEXT NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_vouchers_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "warehouses" (
    "id" TEXT NOT NULL CONSTRAINT "PK_warehouses" PRIMARY KEY,
    "branch_id" TEXT NOT NULL,
    "code" TEXT NOT NULL,
    "name_ar" TEXT NOT NULL,
    "name_en" TEXT NULL,
    "is_active" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_warehouses_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "work_orders" (
    "id" TEXT NOT NULL CONSTRAINT "PK_work_orders" PRIMARY KEY,
    "number" TEXT NOT NULL,
    "vehicle_id" TEXT NOT NULL,
    "customer_id" TEXT NOT NULL,
    "status" INTEGER NOT NULL,
    "received_at" TEXT NOT NULL,
    "received_date" TEXT NOT NULL,
    "odometer_in" INTEGER NULL,
    "complaint" TEXT NOT NULL,
    "diagnosis" TEXT NULL,
    "technician" TEXT NULL,
    "promised_date" TEXT NULL,
    "notes" TEXT NULL,
    "quotation_id" TEXT NULL,
    "quotation_number" TEXT NULL,
    "approved_at" TEXT NULL,
    "approved_by_name" TEXT NULL,
    "approval_method" INTEGER NULL,
    "approval_note" TEXT NULL,
    "approved_total" TEXT NULL,
    "approved_fingerprint" TEXT NULL,
    "approval_recorded_by" TEXT NULL,
    "completed_at" TEXT NULL,
    "invoice_id" TEXT NULL,
    "invoice_number" TEXT NULL,
    "invoice_total" TEXT NOT NULL,
    "paid_amount" TEXT NOT NULL,
    "cancelled_at" TEXT NULL,
    "cancel_reason" TEXT NULL,
    "idempotency_key" TEXT NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_work_orders_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "workstations" (
    "id" TEXT NOT NULL CONSTRAINT "PK_workstations" PRIMARY KEY,
    "machine_hash" TEXT NOT NULL,
    "name" TEXT NOT NULL,
    "status" INTEGER NOT NULL,
    "profile" INTEGER NOT NULL,
    "registered_at" TEXT NOT NULL,
    "last_seen_at" TEXT NULL,
    "last_user_name" TEXT NULL,
    "app_version" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_workstations_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "bank_matches" (
    "id" TEXT NOT NULL CONSTRAINT "PK_bank_matches" PRIMARY KEY,
    "reconciliation_id" TEXT NOT NULL,
    "journal_line_id" TEXT NOT NULL,
    "statement_line_id" TEXT NULL,
    "amount" TEXT NOT NULL,
    "kind" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_bank_matches_bank_reconciliations_reconciliation_id" FOREIGN KEY ("reconciliation_id") REFERENCES "bank_reconciliations" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_bank_matches_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "bank_statement_lines" (
    "id" TEXT NOT NULL CONSTRAINT "PK_bank_statement_lines" PRIMARY KEY,
    "reconciliation_id" TEXT NOT NULL,
    "line_no" INTEGER NOT NULL,
    "date" TEXT NOT NULL,
    "description" TEXT NOT NULL,
    "reference" TEXT NULL,
    "amount" TEXT NOT NULL,
    "created_entry_id" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_bank_statement_lines_bank_reconciliations_reconciliation_id" FOREIGN KEY ("reconciliation_id") REFERENCES "bank_reconciliations" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_bank_statement_lines_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "depreciation_run_lines" (
    "id" TEXT NOT NULL CONSTRAINT "PK_depreciation_run_lines" PRIMARY KEY,
    "run_id" TEXT NOT NULL,
    "asset_id" TEXT NOT NULL,
    "amount" TEXT NOT NULL,
    "previous_accumulated" TEXT NOT NULL,
    "previous_through" TEXT NULL,
    "previous_status" INTEGER NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_depreciation_run_lines_depreciation_runs_run_id" FOREIGN KEY ("run_id") REFERENCES "depreciation_runs" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_depreciation_run_lines_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fiscal_periods" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fiscal_periods" PRIMARY KEY,
    "fiscal_year_id" TEXT NOT NULL,
    "number" INTEGER NOT NULL,
    "start_date" TEXT NOT NULL,
    "end_date" TEXT NOT NULL,
    "status" INTEGER NOT NULL,
    "closed_at" TEXT NULL,
    "closed_by" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fiscal_periods_fiscal_years_fiscal_year_id" FOREIGN KEY ("fiscal_year_id") REFERENCES "fiscal_years" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_fiscal_periods_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "fs_order_lines" (
    "id" TEXT NOT NULL CONSTRAINT "PK_fs_order_lines" PRIMARY KEY,
    "order_id" TEXT NOT NULL,
    "line_no" INTEGER NOT NULL,
    "product_id" TEXT NOT NULL,
    "name" TEXT NOT NULL,
    "quantity" TEXT NOT NULL,
    "unit_price" TEXT NOT NULL,
    "discount" TEXT NOT NULL,
    "modifiers_json" TEXT NULL,
    "modifiers_text" TEXT NULL,
    "notes" TEXT NULL,
    "status" INTEGER NOT NULL,
    "station_id" TEXT NULL,
    "prep_mode" INTEGER NOT NULL,
    "invoiced_quantity" TEXT NOT NULL,
    "consumed_at" TEXT NULL,
    "consumed_cost" TEXT NOT NULL,
    "wasted" INTEGER NOT NULL,
    "created_by" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "sent_at" TEXT NULL,
    "started_at" TEXT NULL,
    "ready_at" TEXT NULL,
    "served_at" TEXT NULL,
    "cancel_reason" TEXT NULL,
    "cancelled_by" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_fs_order_lines_fs_orders_order_id" FOREIGN KEY ("order_id") REFERENCES "fs_orders" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_fs_order_lines_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "journal_lines" (
    "id" TEXT NOT NULL CONSTRAINT "PK_journal_lines" PRIMARY KEY,
    "journal_entry_id" TEXT NOT NULL,
    "line_no" INTEGER NOT NULL,
    "account_id" TEXT NOT NULL,
    "debit" TEXT NOT NULL,
    "credit" TEXT NOT NULL,
    "debit_base" TEXT NOT NULL,
    "credit_base" TEXT NOT NULL,
    "description" TEXT NULL,
    "cost_center_id" TEXT NULL,
    "project_id" TEXT NULL,
    "is_rounding" INTEGER NOT NULL,
    "party_id" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_journal_lines_journal_entries_journal_entry_id" FOREIGN KEY ("journal_entry_id") REFERENCES "journal_entries" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_journal_lines_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "payroll_lines" (
    "id" TEXT NOT NULL CONSTRAINT "PK_payroll_lines" PRIMARY KEY,
    "run_id" TEXT NOT NULL,
    "employee_id" TEXT NOT NULL,
    "employee_code" TEXT NOT NULL,
    "employee_name" TEXT NOT NULL,
    "days" INTEGER NOT NULL,
    "basic" TEXT NOT NULL,
    "housing" TEXT NOT NULL,
    "transport" TEXT NOT NULL,
    "other_allowance" TEXT NOT NULL,
    "overtime" TEXT NOT NULL,
    "bonus" TEXT NOT NULL,
    "absence_deduction" TEXT NOT NULL,
    "advance_deduction" TEXT NOT NULL,
    "other_deduction" TEXT NOT NULL,
    "gosi_employee" TEXT NOT NULL,
    "gosi_employer" TEXT NOT NULL,
    "gosi" INTEGER NOT NULL,
    "payment_method" INTEGER NOT NULL,
    "iban" TEXT NULL,
    "notes" TEXT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_payroll_lines_payroll_runs_run_id" FOREIGN KEY ("run_id") REFERENCES "payroll_runs" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_payroll_lines_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "product_barcodes" (
    "product_id" TEXT NOT NULL,
    "barcode" TEXT NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "PK_product_barcodes" PRIMARY KEY ("product_id", "barcode"),
    CONSTRAINT "FK_product_barcodes_products_product_id" FOREIGN KEY ("product_id") REFERENCES "products" ("id") ON DELETE CASCADE
);


CREATE TABLE "purchase_invoice_lines" (
    "id" TEXT NOT NULL CONSTRAINT "PK_purchase_invoice_lines" PRIMARY KEY,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    "document_id" TEXT NOT NULL,
    "line_no" INTEGER NOT NULL,
    "product_id" TEXT NOT NULL,
    "product_code" TEXT NULL,
    "description" TEXT NOT NULL,
    "is_stock" INTEGER NOT NULL,
    "quantity" TEXT NOT NULL,
    "unit_price" TEXT NOT NULL,
    "price_includes_tax" INTEGER NOT NULL,
    "gross_amount" TEXT NOT NULL,
    "line_discount" TEXT NOT NULL,
    "document_discount_share" TEXT NOT NULL,
    "net_amount" TEXT NOT NULL,
    "tax_code_id" TEXT NOT NULL,
    "tax_category" INTEGER NOT NULL,
    "tax_rate" TEXT NOT NULL,
    "tax_amount" TEXT NOT NULL,
    "total_amount" TEXT NOT NULL,
    "cost_amount" TEXT NOT NULL,
    "unit_code" TEXT NULL,
    "unit_factor" TEXT NOT NULL,
    CONSTRAINT "FK_purchase_invoice_lines_purchase_invoices_document_id" FOREIGN KEY ("document_id") REFERENCES "purchase_invoices" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_purchase_invoice_lines_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "purchase_order_lines" (
    "id" TEXT NOT NULL CONSTRAINT "PK_purchase_order_lines" PRIMARY KEY,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    "document_id" TEXT NOT NULL,
    "line_no" INTEGER NOT NULL,
    "product_id" TEXT NOT NULL,
    "product_code" TEXT NULL,
    "description" TEXT NOT NULL,
    "is_stock" INTEGER NOT NULL,
    "quantity" TEXT NOT NULL,
    "unit_price" TEXT NOT NULL,
    "price_includes_tax" INTEGER NOT NULL,
    "gross_amount" TEXT NOT NULL,
    "line_discount" TEXT NOT NULL,
    "document_discount_share" TEXT NOT NULL,
    "net_amount" TEXT NOT NULL,
    "tax_code_id" TEXT NOT NULL,
    "tax_category" INTEGER NOT NULL,
    "tax_rate" TEXT NOT NULL,
    "tax_amount" TEXT NOT NULL,
    "total_amount" TEXT NOT NULL,
    "cost_amount" TEXT NOT NULL,
    "unit_code" TEXT NULL,
    "unit_factor" TEXT NOT NULL,
    CONSTRAINT "FK_purchase_order_lines_purchase_orders_document_id" FOREIGN KEY ("document_id") REFERENCES "purchase_orders" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_purchase_order_lines_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "purchase_return_lines" (
    "id" TEXT NOT NULL CONSTRAINT "PK_purchase_return_lines" PRIMARY KEY,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    "document_id" TEXT NOT NULL,
    "line_no" INTEGER NOT NULL,
    "original_line_no" INTEGER NOT NULL,
    "product_id" TEXT NOT NULL,
    "product_code" TEXT NULL,
    "description" TEXT NOT NULL,
    "is_stock" INTEGER NOT NULL,
    "quantity" TEXT NOT NULL,
    "unit_price" TEXT NOT NULL,
    "net_amount" TEXT NOT NULL,
    "tax_category" INTEGER NOT NULL,
    "tax_rate" TEXT NOT NULL,
    "tax_amount" TEXT NOT NULL,
    "total_amount" TEXT NOT NULL,
    "cost_amount" TEXT NOT NULL,
    "unit_code" TEXT NULL,
    "unit_factor" TEXT NOT NULL,
    CONSTRAINT "FK_purchase_return_lines_purchase_returns_document_id" FOREIGN KEY ("document_id") REFERENCES "purchase_returns" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_purchase_return_lines_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "quotation_lines" (
    "id" TEXT NOT NULL CONSTRAINT "PK_quotation_lines" PRIMARY KEY,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    "document_id" TEXT NOT NULL,
    "line_no" INTEGER NOT NULL,
    "product_id" TEXT NOT NULL,
    "product_code" TEXT NULL,
    "description" TEXT NOT NULL,
    "is_stock" INTEGER NOT NULL,
    "quantity" TEXT NOT NULL,
    "unit_price" TEXT NOT NULL,
    "price_includes_tax" INTEGER NOT NULL,
    "gross_amount" TEXT NOT NULL,
    "line_discount" TEXT NOT NULL,
    "document_discount_share" TEXT NOT NULL,
    "net_amount" TEXT NOT NULL,
    "tax_code_id" TEXT NOT NULL,
    "tax_category" INTEGER NOT NULL,
    "tax_rate" TEXT NOT NULL,
    "tax_amount" TEXT NOT NULL,
    "total_amount" TEXT NOT NULL,
    "cost_amount" TEXT NOT NULL,
    "unit_code" TEXT NULL,
    "unit_factor" TEXT NOT NULL,
    CONSTRAINT "FK_quotation_lines_quotations_document_id" FOREIGN KEY ("document_id") REFERENCES "quotations" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_quotation_lines_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "role_permissions" (
    "role_id" TEXT NOT NULL,
    "permission" TEXT NOT NULL,
    CONSTRAINT "PK_role_permissions" PRIMARY KEY ("role_id", "permission"),
    CONSTRAINT "FK_role_permissions_roles_role_id" FOREIGN KEY ("role_id") REFERENCES "roles" ("id") ON DELETE CASCADE
);


CREATE TABLE "sales_debit_note_lines" (
    "id" TEXT NOT NULL CONSTRAINT "PK_sales_debit_note_lines" PRIMARY KEY,
    "document_id" TEXT NOT NULL,
    "line_no" INTEGER NOT NULL,
    "original_line_no" INTEGER NOT NULL,
    "product_id" TEXT NULL,
    "description" TEXT NOT NULL,
    "is_stock" INTEGER NOT NULL,
    "quantity" TEXT NOT NULL,
    "unit_price" TEXT NOT NULL,
    "tax_category" INTEGER NOT NULL,
    "tax_rate" TEXT NOT NULL,
    "tax_code_id" TEXT NOT NULL,
    "net_amount" TEXT NOT NULL,
    "tax_amount" TEXT NOT NULL,
    "total_amount" TEXT NOT NULL,
    "cost_amount" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_sales_debit_note_lines_sales_debit_notes_document_id" FOREIGN KEY ("document_id") REFERENCES "sales_debit_notes" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_sales_debit_note_lines_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "sales_invoice_lines" (
    "id" TEXT NOT NULL CONSTRAINT "PK_sales_invoice_lines" PRIMARY KEY,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    "document_id" TEXT NOT NULL,
    "line_no" INTEGER NOT NULL,
    "product_id" TEXT NOT NULL,
    "product_code" TEXT NULL,
    "description" TEXT NOT NULL,
    "is_stock" INTEGER NOT NULL,
    "quantity" TEXT NOT NULL,
    "unit_price" TEXT NOT NULL,
    "price_includes_tax" INTEGER NOT NULL,
    "gross_amount" TEXT NOT NULL,
    "line_discount" TEXT NOT NULL,
    "document_discount_share" TEXT NOT NULL,
    "net_amount" TEXT NOT NULL,
    "tax_code_id" TEXT NOT NULL,
    "tax_category" INTEGER NOT NULL,
    "tax_rate" TEXT NOT NULL,
    "tax_amount" TEXT NOT NULL,
    "total_amount" TEXT NOT NULL,
    "cost_amount" TEXT NOT NULL,
    "unit_code" TEXT NULL,
    "unit_factor" TEXT NOT NULL,
    CONSTRAINT "FK_sales_invoice_lines_sales_invoices_document_id" FOREIGN KEY ("document_id") REFERENCES "sales_invoices" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_sales_invoice_lines_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "sales_order_lines" (
    "id" TEXT NOT NULL CONSTRAINT "PK_sales_order_lines" PRIMARY KEY,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    "document_id" TEXT NOT NULL,
    "line_no" INTEGER NOT NULL,
    "product_id" TEXT NOT NULL,
    "product_code" TEXT NULL,
    "description" TEXT NOT NULL,
    "is_stock" INTEGER NOT NULL,
    "quantity" TEXT NOT NULL,
    "unit_price" TEXT NOT NULL,
    "price_includes_tax" INTEGER NOT NULL,
    "gross_amount" TEXT NOT NULL,
    "line_discount" TEXT NOT NULL,
    "document_discount_share" TEXT NOT NULL,
    "net_amount" TEXT NOT NULL,
    "tax_code_id" TEXT NOT NULL,
    "tax_category" INTEGER NOT NULL,
    "tax_rate" TEXT NOT NULL,
    "tax_amount" TEXT NOT NULL,
    "total_amount" TEXT NOT NULL,
    "cost_amount" TEXT NOT NULL,
    "unit_code" TEXT NULL,
    "unit_factor" TEXT NOT NULL,
    CONSTRAINT "FK_sales_order_lines_sales_orders_document_id" FOREIGN KEY ("document_id") REFERENCES "sales_orders" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_sales_order_lines_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "sales_return_lines" (
    "id" TEXT NOT NULL CONSTRAINT "PK_sales_return_lines" PRIMARY KEY,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    "document_id" TEXT NOT NULL,
    "line_no" INTEGER NOT NULL,
    "original_line_no" INTEGER NOT NULL,
    "product_id" TEXT NOT NULL,
    "product_code" TEXT NULL,
    "description" TEXT NOT NULL,
    "is_stock" INTEGER NOT NULL,
    "quantity" TEXT NOT NULL,
    "unit_price" TEXT NOT NULL,
    "net_amount" TEXT NOT NULL,
    "tax_category" INTEGER NOT NULL,
    "tax_rate" TEXT NOT NULL,
    "tax_amount" TEXT NOT NULL,
    "total_amount" TEXT NOT NULL,
    "cost_amount" TEXT NOT NULL,
    "unit_code" TEXT NULL,
    "unit_factor" TEXT NOT NULL,
    CONSTRAINT "FK_sales_return_lines_sales_returns_document_id" FOREIGN KEY ("document_id") REFERENCES "sales_returns" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_sales_return_lines_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "stock_count_lines" (
    "id" TEXT NOT NULL CONSTRAINT "PK_stock_count_lines" PRIMARY KEY,
    "document_id" TEXT NOT NULL,
    "line_no" INTEGER NOT NULL,
    "product_id" TEXT NOT NULL,
    "product_code" TEXT NOT NULL,
    "description" TEXT NOT NULL,
    "system_quantity" TEXT NOT NULL,
    "counted_quantity" TEXT NOT NULL,
    "difference" TEXT NOT NULL,
    "value_difference" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_stock_count_lines_stock_counts_document_id" FOREIGN KEY ("document_id") REFERENCES "stock_counts" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_stock_count_lines_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "stock_transfer_lines" (
    "id" TEXT NOT NULL CONSTRAINT "PK_stock_transfer_lines" PRIMARY KEY,
    "document_id" TEXT NOT NULL,
    "line_no" INTEGER NOT NULL,
    "product_id" TEXT NOT NULL,
    "product_code" TEXT NOT NULL,
    "description" TEXT NOT NULL,
    "quantity" TEXT NOT NULL,
    "cost_amount" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_stock_transfer_lines_stock_transfers_document_id" FOREIGN KEY ("document_id") REFERENCES "stock_transfers" ("id") ON DELETE CASCADE,
    CONSTRAINT "FK_stock_transfer_lines_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT
);


CREATE TABLE "user_roles" (
    "user_id" TEXT NOT NULL,
    "role_id" TEXT NOT NULL,
    CONSTRAINT "PK_user_roles" PRIMARY KEY ("user_id", "role_id"),
    CONSTRAINT "FK_user_roles_users_user_id" FOREIGN KEY ("user_id") REFERENCES "users" ("id") ON DELETE CASCADE
);


CREATE TABLE "work_order_part_moves" (
    "id" TEXT NOT NULL CONSTRAINT "PK_work_order_part_moves" PRIMARY KEY,
    "work_order_id" TEXT NOT NULL,
    "product_id" TEXT NOT NULL,
    "quantity" TEXT NOT NULL,
    "transfer_id" TEXT NOT NULL,
    "transfer_number" TEXT NOT NULL,
    "move_date" TEXT NOT NULL,
    "created_at" TEXT NOT NULL,
    "version" INTEGER NOT NULL,
    "tenant_id" TEXT NOT NULL,
    CONSTRAINT "FK_work_order_part_moves_tenants_tenant_id" FOREIGN KEY ("tenant_id") REFERENCES "tenants" ("id") ON DELETE RESTRICT,
    CONSTRAINT "FK_work_order_part_moves_work_orders_work_order_id" FOREIGN KEY ("work_order_id") REFERENCES "work_orders" ("id") ON DELETE CASCADE
);


CREATE INDEX "IX_account_mappings_tenant_id" ON "account_mappings" ("tenant_id");


CREATE INDEX "IX_accounts_tenant_id" ON "accounts" ("tenant_id");


CREATE INDEX "IX_approval_requests_tenant_id" ON "approval_requests" ("tenant_id");


CREATE INDEX "IX_audit_logs_tenant_id" ON "audit_logs" ("tenant_id");


CREATE INDEX "IX_bank_accounts_tenant_id" ON "bank_accounts" ("tenant_id");


CREATE INDEX "IX_bank_matches_reconciliation_id" ON "bank_matches" ("reconciliation_id");


CREATE INDEX "IX_bank_matches_tenant_id" ON "bank_matches" ("tenant_id");


CREATE INDEX "IX_bank_reconciliations_tenant_id" ON "bank_reconciliations" ("tenant_id");


CREATE INDEX "IX_bank_statement_lines_reconciliation_id" ON "bank_statement_lines" ("reconciliation_id");


CREATE INDEX "IX_bank_statement_lines_tenant_id" ON "bank_statement_lines" ("tenant_id");


CREATE INDEX "IX_branches_tenant_id" ON "branches" ("tenant_id");


CREATE INDEX "IX_cost_centers_tenant_id" ON "cost_centers" ("tenant_id");


CREATE INDEX "IX_customers_tenant_id" ON "customers" ("tenant_id");


CREATE INDEX "IX_depreciation_run_lines_run_id" ON "depreciation_run_lines" ("run_id");


CREATE INDEX "IX_depreciation_run_lines_tenant_id" ON "depreciation_run_lines" ("tenant_id");


CREATE INDEX "IX_depreciation_runs_tenant_id" ON "depreciation_runs" ("tenant_id");


CREATE INDEX "IX_einvoice_devices_tenant_id" ON "einvoice_devices" ("tenant_id");


CREATE INDEX "IX_einvoice_documents_tenant_id" ON "einvoice_documents" ("tenant_id");


CREATE INDEX "IX_employees_tenant_id" ON "employees" ("tenant_id");


CREATE INDEX "IX_fiscal_periods_fiscal_year_id" ON "fiscal_periods" ("fiscal_year_id");


CREATE INDEX "IX_fiscal_periods_tenant_id" ON "fiscal_periods" ("tenant_id");


CREATE INDEX "IX_fiscal_years_tenant_id" ON "fiscal_years" ("tenant_id");


CREATE INDEX "IX_fixed_assets_tenant_id" ON "fixed_assets" ("tenant_id");


CREATE INDEX "IX_fs_branch_settings_tenant_id" ON "fs_branch_settings" ("tenant_id");


CREATE INDEX "IX_fs_category_modifier_groups_tenant_id" ON "fs_category_modifier_groups" ("tenant_id");


CREATE INDEX "IX_fs_item_modifier_groups_tenant_id" ON "fs_item_modifier_groups" ("tenant_id");


CREATE INDEX "IX_fs_kitchen_tickets_tenant_id" ON "fs_kitchen_tickets" ("tenant_id");


CREATE INDEX "IX_fs_menu_items_tenant_id" ON "fs_menu_items" ("tenant_id");


CREATE INDEX "IX_fs_modifier_groups_tenant_id" ON "fs_modifier_groups" ("tenant_id");


CREATE INDEX "IX_fs_modifier_options_tenant_id" ON "fs_modifier_options" ("tenant_id");


CREATE INDEX "IX_fs_option_ingredients_tenant_id" ON "fs_option_ingredients" ("tenant_id");


CREATE INDEX "IX_fs_order_events_tenant_id" ON "fs_order_events" ("tenant_id");


CREATE INDEX "IX_fs_order_lines_order_id" ON "fs_order_lines" ("order_id");


CREATE INDEX "IX_fs_order_lines_tenant_id" ON "fs_order_lines" ("tenant_id");


CREATE INDEX "IX_fs_order_payments_tenant_id" ON "fs_order_payments" ("tenant_id");


CREATE INDEX "IX_fs_orders_tenant_id" ON "fs_orders" ("tenant_id");


CREATE INDEX "IX_fs_pre_orders_tenant_id" ON "fs_pre_orders" ("tenant_id");


CREATE INDEX "IX_fs_production_batches_tenant_id" ON "fs_production_batches" ("tenant_id");


CREATE INDEX "IX_fs_recipe_lines_tenant_id" ON "fs_recipe_lines" ("tenant_id");


CREATE INDEX "IX_fs_stations_tenant_id" ON "fs_stations" ("tenant_id");


CREATE INDEX "IX_fs_tables_tenant_id" ON "fs_tables" ("tenant_id");


CREATE INDEX "IX_grocery_expiry_batches_tenant_id" ON "grocery_expiry_batches" ("tenant_id");


CREATE INDEX "IX_grocery_held_carts_tenant_id" ON "grocery_held_carts" ("tenant_id");


CREATE INDEX "IX_grocery_product_settings_tenant_id" ON "grocery_product_settings" ("tenant_id");


CREATE INDEX "IX_journal_entries_tenant_id" ON "journal_entries" ("tenant_id");


CREATE INDEX "IX_journal_lines_journal_entry_id" ON "journal_lines" ("journal_entry_id");


CREATE INDEX "IX_journal_lines_tenant_id" ON "journal_lines" ("tenant_id");


CREATE INDEX "IX_number_sequences_tenant_id" ON "number_sequences" ("tenant_id");


CREATE INDEX "IX_payroll_lines_run_id" ON "payroll_lines" ("run_id");


CREATE INDEX "IX_payroll_lines_tenant_id" ON "payroll_lines" ("tenant_id");


CREATE INDEX "IX_payroll_runs_tenant_id" ON "payroll_runs" ("tenant_id");


CREATE INDEX "IX_pos_cash_movements_tenant_id" ON "pos_cash_movements" ("tenant_id");


CREATE INDEX "IX_pos_shifts_tenant_id" ON "pos_shifts" ("tenant_id");


CREATE INDEX "IX_print_settings_tenant_id" ON "print_settings" ("tenant_id");


CREATE INDEX "IX_product_categories_tenant_id" ON "product_categories" ("tenant_id");


CREATE INDEX "IX_product_images_tenant_id" ON "product_images" ("tenant_id");


CREATE INDEX "IX_product_packagings_tenant_id" ON "product_packagings" ("tenant_id");


CREATE INDEX "IX_products_tenant_id" ON "products" ("tenant_id");


CREATE INDEX "IX_projects_tenant_id" ON "projects" ("tenant_id");


CREATE INDEX "IX_purchase_invoice_lines_document_id" ON "purchase_invoice_lines" ("document_id");


CREATE INDEX "IX_purchase_invoice_lines_tenant_id" ON "purchase_invoice_lines" ("tenant_id");


CREATE INDEX "IX_purchase_invoices_tenant_id" ON "purchase_invoices" ("tenant_id");


CREATE INDEX "IX_purchase_order_lines_document_id" ON "purchase_order_lines" ("document_id");


CREATE INDEX "IX_purchase_order_lines_tenant_id" ON "purchase_order_lines" ("tenant_id");


CREATE INDEX "IX_purchase_orders_tenant_id" ON "purchase_orders" ("tenant_id");


CREATE INDEX "IX_purchase_return_lines_document_id" ON "purchase_return_lines" ("document_id");


CREATE INDEX "IX_purchase_return_lines_tenant_id" ON "purchase_return_lines" ("tenant_id");


CREATE INDEX "IX_purchase_returns_tenant_id" ON "purchase_returns" ("tenant_id");


CREATE INDEX "IX_quotation_lines_document_id" ON "quotation_lines" ("document_id");


CREATE INDEX "IX_quotation_lines_tenant_id" ON "quotation_lines" ("tenant_id");


CREATE INDEX "IX_quotations_tenant_id" ON "quotations" ("tenant_id");


CREATE INDEX "IX_roles_tenant_id" ON "roles" ("tenant_id");


CREATE INDEX "IX_sales_debit_note_lines_document_id" ON "sales_debit_note_lines" ("document_id");


CREATE INDEX "IX_sales_debit_note_lines_tenant_id" ON "sales_debit_note_lines" ("tenant_id");


CREATE INDEX "IX_sales_debit_notes_tenant_id" ON "sales_debit_notes" ("tenant_id");


CREATE INDEX "IX_sales_invoice_lines_document_id" ON "sales_invoice_lines" ("document_id");


CREATE INDEX "IX_sales_invoice_lines_tenant_id" ON "sales_invoice_lines" ("tenant_id");


CREATE INDEX "IX_sales_invoices_tenant_id" ON "sales_invoices" ("tenant_id");


CREATE INDEX "IX_sales_order_lines_document_id" ON "sales_order_lines" ("document_id");


CREATE INDEX "IX_sales_order_lines_tenant_id" ON "sales_order_lines" ("tenant_id");


CREATE INDEX "IX_sales_orders_tenant_id" ON "sales_orders" ("tenant_id");


CREATE INDEX "IX_sales_return_lines_document_id" ON "sales_return_lines" ("document_id");


CREATE INDEX "IX_sales_return_lines_tenant_id" ON "sales_return_lines" ("tenant_id");


CREATE INDEX "IX_sales_returns_tenant_id" ON "sales_returns" ("tenant_id");


CREATE UNIQUE INDEX "IX_stock_balances_tenant_id_product_id_warehouse_id" ON "stock_balances" ("tenant_id", "product_id", "warehouse_id");


CREATE INDEX "IX_stock_count_lines_document_id" ON "stock_count_lines" ("document_id");


CREATE INDEX "IX_stock_count_lines_tenant_id" ON "stock_count_lines" ("tenant_id");


CREATE INDEX "IX_stock_counts_tenant_id" ON "stock_counts" ("tenant_id");


CREATE INDEX "IX_stock_movements_tenant_id" ON "stock_movements" ("tenant_id");


CREATE INDEX "IX_stock_transfer_lines_document_id" ON "stock_transfer_lines" ("document_id");


CREATE INDEX "IX_stock_transfer_lines_tenant_id" ON "stock_transfer_lines" ("tenant_id");


CREATE INDEX "IX_stock_transfers_tenant_id" ON "stock_transfers" ("tenant_id");


CREATE INDEX "IX_suppliers_tenant_id" ON "suppliers" ("tenant_id");


CREATE INDEX "IX_tax_codes_tenant_id" ON "tax_codes" ("tenant_id");


CREATE INDEX "IX_units_tenant_id" ON "units" ("tenant_id");


CREATE INDEX "IX_users_tenant_id" ON "users" ("tenant_id");


CREATE INDEX "IX_vehicles_tenant_id" ON "vehicles" ("tenant_id");


CREATE INDEX "IX_vouchers_tenant_id" ON "vouchers" ("tenant_id");


CREATE INDEX "IX_warehouses_tenant_id" ON "warehouses" ("tenant_id");


CREATE INDEX "IX_work_order_part_moves_tenant_id" ON "work_order_part_moves" ("tenant_id");


CREATE INDEX "IX_work_order_part_moves_work_order_id" ON "work_order_part_moves" ("work_order_id");


CREATE INDEX "IX_work_orders_tenant_id" ON "work_orders" ("tenant_id");


CREATE INDEX "IX_workstations_tenant_id" ON "workstations" ("tenant_id");

CREATE TABLE "db_instance" (
    "id" TEXT NOT NULL CONSTRAINT "PK_db_instance" PRIMARY KEY,
    "kind" TEXT NOT NULL,
    "created_at" TEXT NOT NULL
);
