CREATE TABLE tenants (
    id uuid NOT NULL,
    code text NOT NULL,
    legal_name_ar text NOT NULL,
    legal_name_en text,
    trade_name text NOT NULL,
    commercial_registration text,
    vat_registered boolean NOT NULL,
    vat_number text,
    base_currency text NOT NULL,
    default_language text NOT NULL,
    logo_file_id uuid,
    address_building_number text,
    address_street_name text,
    address_district text,
    address_city text,
    address_postal_code text,
    address_additional_number text,
    address_country_code text NOT NULL,
    status integer NOT NULL,
    created_at timestamp with time zone NOT NULL,
    dual_approval_for_sensitive_operations boolean NOT NULL,
    allow_negative_stock boolean NOT NULL,
    defaults_version integer NOT NULL,
    version integer NOT NULL,
    CONSTRAINT "PK_tenants" PRIMARY KEY (id)
);


CREATE TABLE account_mappings (
    id uuid NOT NULL,
    role integer NOT NULL,
    account_id uuid NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_account_mappings" PRIMARY KEY (id),
    CONSTRAINT "FK_account_mappings_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE accounts (
    id uuid NOT NULL,
    code text NOT NULL,
    name_ar text NOT NULL,
    name_en text,
    type integer NOT NULL,
    parent_id uuid,
    level integer NOT NULL,
    is_postable boolean NOT NULL,
    is_active boolean NOT NULL,
    is_system boolean NOT NULL,
    currency_code text,
    requires_cost_center boolean NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_accounts" PRIMARY KEY (id),
    CONSTRAINT "FK_accounts_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE approval_requests (
    id uuid NOT NULL,
    operation text NOT NULL,
    entity_type text NOT NULL,
    entity_id uuid NOT NULL,
    reason text NOT NULL,
    requested_by uuid NOT NULL,
    requested_at timestamp with time zone NOT NULL,
    expires_at timestamp with time zone NOT NULL,
    status integer NOT NULL,
    decided_by uuid,
    decided_at timestamp with time zone,
    decision_note text,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_approval_requests" PRIMARY KEY (id),
    CONSTRAINT "FK_approval_requests_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE audit_logs (
    id uuid NOT NULL,
    sequence bigint NOT NULL,
    occurred_at timestamp with time zone NOT NULL,
    user_id uuid,
    action text NOT NULL,
    entity_type text NOT NULL,
    entity_id uuid,
    data_json text,
    previous_hash text,
    hash text NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_audit_logs" PRIMARY KEY (id),
    CONSTRAINT "FK_audit_logs_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE bank_accounts (
    id uuid NOT NULL,
    account_id uuid NOT NULL,
    name text NOT NULL,
    bank_name text,
    account_number text,
    iban text,
    is_active boolean NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_bank_accounts" PRIMARY KEY (id),
    CONSTRAINT "FK_bank_accounts_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE bank_reconciliations (
    id uuid NOT NULL,
    number text NOT NULL,
    bank_account_id uuid NOT NULL,
    account_id uuid NOT NULL,
    statement_date date NOT NULL,
    statement_balance numeric NOT NULL,
    status integer NOT NULL,
    created_at timestamp with time zone NOT NULL,
    created_by uuid NOT NULL,
    completed_at timestamp with time zone,
    completed_by uuid,
    book_balance numeric,
    notes text,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_bank_reconciliations" PRIMARY KEY (id),
    CONSTRAINT "FK_bank_reconciliations_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE branches (
    id uuid NOT NULL,
    code text NOT NULL,
    name_ar text NOT NULL,
    name_en text,
    is_main boolean NOT NULL,
    is_active boolean NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_branches" PRIMARY KEY (id),
    CONSTRAINT "FK_branches_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE cost_centers (
    id uuid NOT NULL,
    code text NOT NULL,
    name_ar text NOT NULL,
    name_en text,
    is_active boolean NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_cost_centers" PRIMARY KEY (id),
    CONSTRAINT "FK_cost_centers_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE customers (
    id uuid NOT NULL,
    credit_limit numeric(18,2),
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    code text NOT NULL,
    name_ar text NOT NULL,
    name_en text,
    vat_number text,
    commercial_registration text,
    phone text,
    email text,
    address_building_number text,
    address_street_name text,
    address_district text,
    address_city text,
    address_postal_code text,
    address_additional_number text,
    address_country_code text NOT NULL,
    payment_terms_days integer NOT NULL,
    is_active boolean NOT NULL,
    notes text,
    created_at timestamp with time zone NOT NULL,
    CONSTRAINT "PK_customers" PRIMARY KEY (id),
    CONSTRAINT "FK_customers_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE depreciation_runs (
    id uuid NOT NULL,
    number text NOT NULL,
    period_end date NOT NULL,
    total numeric NOT NULL,
    journal_entry_id uuid,
    is_cancelled boolean NOT NULL,
    reversal_entry_id uuid,
    created_at timestamp with time zone NOT NULL,
    created_by uuid NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_depreciation_runs" PRIMARY KEY (id),
    CONSTRAINT "FK_depreciation_runs_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE einvoice_devices (
    id uuid NOT NULL,
    environment integer NOT NULL,
    common_name text NOT NULL,
    serial_number text NOT NULL,
    organization_unit text NOT NULL,
    invoice_types text NOT NULL,
    location text NOT NULL,
    industry text NOT NULL,
    private_key_pem text NOT NULL,
    csr_pem text NOT NULL,
    compliance_token text,
    compliance_secret text,
    compliance_request_id text,
    compliance_passed text,
    production_token text,
    production_secret text,
    certificate_expires_at timestamp with time zone,
    status integer NOT NULL,
    last_icv bigint NOT NULL,
    last_hash text NOT NULL,
    created_at timestamp with time zone NOT NULL,
    activated_at timestamp with time zone,
    hold_reason text,
    hold_since timestamp with time zone,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_einvoice_devices" PRIMARY KEY (id),
    CONSTRAINT "FK_einvoice_devices_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE einvoice_documents (
    id uuid NOT NULL,
    device_id uuid NOT NULL,
    kind integer NOT NULL,
    document_id uuid NOT NULL,
    document_number text NOT NULL,
    issue_date date NOT NULL,
    simplified boolean NOT NULL,
    resubmission_of uuid,
    invoice_uuid uuid NOT NULL,
    icv bigint NOT NULL,
    pih text NOT NULL,
    invoice_hash text NOT NULL,
    xml text NOT NULL,
    qr text NOT NULL,
    total numeric(18,2) NOT NULL,
    tax numeric(18,2) NOT NULL,
    status integer NOT NULL,
    messages text,
    attempts integer NOT NULL,
    submitted_at timestamp with time zone,
    cleared_xml text,
    created_at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_einvoice_documents" PRIMARY KEY (id),
    CONSTRAINT "FK_einvoice_documents_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE employees (
    id uuid NOT NULL,
    code text NOT NULL,
    name text NOT NULL,
    id_number text,
    nationality text,
    job_title text,
    department text,
    hire_date date NOT NULL,
    end_date date,
    basic_salary numeric NOT NULL,
    housing_allowance numeric NOT NULL,
    transport_allowance numeric NOT NULL,
    other_allowance numeric NOT NULL,
    gosi integer NOT NULL,
    payment_method integer NOT NULL,
    iban text,
    bank_name text,
    phone text,
    is_active boolean NOT NULL,
    notes text,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_employees" PRIMARY KEY (id),
    CONSTRAINT "FK_employees_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fiscal_years (
    id uuid NOT NULL,
    name text NOT NULL,
    start_date date NOT NULL,
    end_date date NOT NULL,
    status integer NOT NULL,
    closed_at timestamp with time zone,
    closed_by uuid,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fiscal_years" PRIMARY KEY (id),
    CONSTRAINT "FK_fiscal_years_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fixed_assets (
    id uuid NOT NULL,
    number text NOT NULL,
    name text NOT NULL,
    category text,
    serial_number text,
    location text,
    asset_account_id uuid NOT NULL,
    accumulated_account_id uuid NOT NULL,
    expense_account_id uuid NOT NULL,
    acquisition_date date NOT NULL,
    depreciation_start date NOT NULL,
    cost numeric NOT NULL,
    salvage_value numeric NOT NULL,
    useful_life_months integer NOT NULL,
    accumulated_depreciation numeric NOT NULL,
    depreciated_through date,
    status integer NOT NULL,
    acquisition_entry_id uuid,
    disposed_on date,
    disposal_proceeds numeric,
    disposal_gain_loss numeric,
    disposal_entry_id uuid,
    notes text,
    created_at timestamp with time zone NOT NULL,
    created_by uuid NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fixed_assets" PRIMARY KEY (id),
    CONSTRAINT "FK_fixed_assets_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fs_branch_settings (
    id uuid NOT NULL,
    branch_id uuid NOT NULL,
    business_type integer NOT NULL,
    tables_enabled boolean NOT NULL,
    kitchen_enabled boolean NOT NULL,
    pre_orders_enabled boolean NOT NULL,
    delivery_enabled boolean NOT NULL,
    dine_in_pay_timing integer NOT NULL,
    receipt_header text,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fs_branch_settings" PRIMARY KEY (id),
    CONSTRAINT "FK_fs_branch_settings_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fs_category_modifier_groups (
    id uuid NOT NULL,
    category_id uuid NOT NULL,
    group_id uuid NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fs_category_modifier_groups" PRIMARY KEY (id),
    CONSTRAINT "FK_fs_category_modifier_groups_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fs_item_modifier_groups (
    id uuid NOT NULL,
    product_id uuid NOT NULL,
    group_id uuid NOT NULL,
    sort_order integer NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fs_item_modifier_groups" PRIMARY KEY (id),
    CONSTRAINT "FK_fs_item_modifier_groups_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fs_kitchen_tickets (
    id uuid NOT NULL,
    order_id uuid NOT NULL,
    station_id uuid NOT NULL,
    sequence integer NOT NULL,
    kind integer NOT NULL,
    content text NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    acknowledged_at timestamp with time zone,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fs_kitchen_tickets" PRIMARY KEY (id),
    CONSTRAINT "FK_fs_kitchen_tickets_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fs_menu_items (
    id uuid NOT NULL,
    product_id uuid NOT NULL,
    station_id uuid,
    prep_mode integer NOT NULL,
    is_available boolean NOT NULL,
    on_menu boolean NOT NULL,
    sort_order integer NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fs_menu_items" PRIMARY KEY (id),
    CONSTRAINT "FK_fs_menu_items_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fs_modifier_groups (
    id uuid NOT NULL,
    name text NOT NULL,
    min_select integer NOT NULL,
    max_select integer NOT NULL,
    sort_order integer NOT NULL,
    is_archived boolean NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fs_modifier_groups" PRIMARY KEY (id),
    CONSTRAINT "FK_fs_modifier_groups_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fs_modifier_options (
    id uuid NOT NULL,
    group_id uuid NOT NULL,
    name text NOT NULL,
    price_delta numeric(18,4) NOT NULL,
    size_factor numeric(9,4) NOT NULL,
    sort_order integer NOT NULL,
    is_active boolean NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fs_modifier_options" PRIMARY KEY (id),
    CONSTRAINT "FK_fs_modifier_options_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fs_option_ingredients (
    id uuid NOT NULL,
    option_id uuid NOT NULL,
    ingredient_id uuid NOT NULL,
    quantity_delta numeric(18,4) NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fs_option_ingredients" PRIMARY KEY (id),
    CONSTRAINT "FK_fs_option_ingredients_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fs_order_events (
    id uuid NOT NULL,
    order_id uuid NOT NULL,
    action text NOT NULL,
    details text,
    user_id uuid NOT NULL,
    at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fs_order_events" PRIMARY KEY (id),
    CONSTRAINT "FK_fs_order_events_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fs_order_payments (
    id uuid NOT NULL,
    order_id uuid NOT NULL,
    invoice_id uuid NOT NULL,
    seq integer NOT NULL,
    is_card boolean NOT NULL,
    amount numeric(18,2) NOT NULL,
    tendered numeric(18,2) NOT NULL,
    at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fs_order_payments" PRIMARY KEY (id),
    CONSTRAINT "FK_fs_order_payments_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fs_orders (
    id uuid NOT NULL,
    number text NOT NULL,
    branch_id uuid NOT NULL,
    warehouse_id uuid NOT NULL,
    service_type integer NOT NULL,
    table_id uuid,
    pickup_number integer NOT NULL,
    business_date date NOT NULL,
    shift_id uuid,
    customer_name text,
    customer_phone text,
    delivery_address text,
    notes text,
    status integer NOT NULL,
    document_discount numeric(18,2) NOT NULL,
    discount_invoiced numeric(18,2) NOT NULL,
    idempotency_key text NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    closed_at timestamp with time zone,
    cancel_reason text,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fs_orders" PRIMARY KEY (id),
    CONSTRAINT "FK_fs_orders_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fs_pre_orders (
    id uuid NOT NULL,
    number text NOT NULL,
    branch_id uuid NOT NULL,
    warehouse_id uuid NOT NULL,
    customer_id uuid NOT NULL,
    customer_name text NOT NULL,
    phone text,
    due_at timestamp with time zone NOT NULL,
    specs text,
    status integer NOT NULL,
    lines_json text NOT NULL,
    total numeric(18,2) NOT NULL,
    paid numeric(18,2) NOT NULL,
    invoice_id uuid,
    invoice_number text,
    idempotency_key text NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    cancel_reason text,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fs_pre_orders" PRIMARY KEY (id),
    CONSTRAINT "FK_fs_pre_orders_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fs_production_batches (
    id uuid NOT NULL,
    number text NOT NULL,
    product_id uuid NOT NULL,
    warehouse_id uuid NOT NULL,
    date date NOT NULL,
    quantity numeric(18,4) NOT NULL,
    cost numeric(18,2) NOT NULL,
    expiry_date date,
    notes text,
    idempotency_key text NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fs_production_batches" PRIMARY KEY (id),
    CONSTRAINT "FK_fs_production_batches_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fs_recipe_lines (
    id uuid NOT NULL,
    product_id uuid NOT NULL,
    ingredient_id uuid NOT NULL,
    quantity numeric(18,4) NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fs_recipe_lines" PRIMARY KEY (id),
    CONSTRAINT "FK_fs_recipe_lines_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fs_stations (
    id uuid NOT NULL,
    code text NOT NULL,
    name text NOT NULL,
    sort_order integer NOT NULL,
    is_active boolean NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fs_stations" PRIMARY KEY (id),
    CONSTRAINT "FK_fs_stations_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fs_tables (
    id uuid NOT NULL,
    branch_id uuid NOT NULL,
    name text NOT NULL,
    area text,
    seats integer NOT NULL,
    sort_order integer NOT NULL,
    is_active boolean NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fs_tables" PRIMARY KEY (id),
    CONSTRAINT "FK_fs_tables_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE grocery_expiry_batches (
    id uuid NOT NULL,
    product_id uuid NOT NULL,
    warehouse_id uuid NOT NULL,
    batch_no text,
    expiry_date date NOT NULL,
    quantity numeric(18,4) NOT NULL,
    source_type text NOT NULL,
    source_id uuid,
    reference text,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_grocery_expiry_batches" PRIMARY KEY (id),
    CONSTRAINT "FK_grocery_expiry_batches_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE grocery_held_carts (
    id uuid NOT NULL,
    user_id uuid NOT NULL,
    label text NOT NULL,
    lines_json text NOT NULL,
    total numeric(18,2) NOT NULL,
    created_at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_grocery_held_carts" PRIMARY KEY (id),
    CONSTRAINT "FK_grocery_held_carts_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE grocery_product_settings (
    id uuid NOT NULL,
    product_id uuid NOT NULL,
    tracks_expiry boolean NOT NULL,
    expiry_alert_days integer NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_grocery_product_settings" PRIMARY KEY (id),
    CONSTRAINT "FK_grocery_product_settings_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE journal_entries (
    id uuid NOT NULL,
    number text,
    document_date date NOT NULL,
    posting_date date NOT NULL,
    status integer NOT NULL,
    source integer NOT NULL,
    source_id uuid,
    reference text,
    description text NOT NULL,
    currency_code text NOT NULL,
    base_currency_code text NOT NULL,
    exchange_rate numeric(18,6) NOT NULL,
    branch_id uuid,
    fiscal_period_id uuid,
    idempotency_key text,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    posted_by uuid,
    posted_at timestamp with time zone,
    reversal_of_id uuid,
    reversed_by_id uuid,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_journal_entries" PRIMARY KEY (id),
    CONSTRAINT "FK_journal_entries_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE number_sequences (
    id uuid NOT NULL,
    seq_key text NOT NULL,
    next_value bigint NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_number_sequences" PRIMARY KEY (id),
    CONSTRAINT "FK_number_sequences_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE payroll_runs (
    id uuid NOT NULL,
    number text NOT NULL,
    period_start date NOT NULL,
    period_end date NOT NULL,
    status integer NOT NULL,
    journal_entry_id uuid,
    payment_entry_id uuid,
    reversal_entry_id uuid,
    paid_on date,
    notes text,
    created_at timestamp with time zone NOT NULL,
    created_by uuid NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_payroll_runs" PRIMARY KEY (id),
    CONSTRAINT "FK_payroll_runs_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE pos_cash_movements (
    id uuid NOT NULL,
    shift_id uuid NOT NULL,
    direction integer NOT NULL,
    amount numeric NOT NULL,
    reason text NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_pos_cash_movements" PRIMARY KEY (id),
    CONSTRAINT "FK_pos_cash_movements_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE pos_shifts (
    id uuid NOT NULL,
    number text NOT NULL,
    user_id uuid NOT NULL,
    user_name text NOT NULL,
    branch_id uuid NOT NULL,
    warehouse_id uuid NOT NULL,
    status integer NOT NULL,
    opened_at timestamp with time zone NOT NULL,
    opening_float numeric NOT NULL,
    closed_at timestamp with time zone,
    closed_by uuid,
    counted_cash numeric,
    expected_cash numeric,
    difference numeric,
    cash_sales numeric NOT NULL,
    card_sales numeric NOT NULL,
    bank_sales numeric NOT NULL,
    credit_sales numeric NOT NULL,
    cash_refunds numeric NOT NULL,
    other_refunds numeric NOT NULL,
    invoice_count integer NOT NULL,
    return_count integer NOT NULL,
    cash_in numeric NOT NULL,
    cash_out numeric NOT NULL,
    difference_journal_id uuid,
    notes text,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_pos_shifts" PRIMARY KEY (id),
    CONSTRAINT "FK_pos_shifts_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE print_settings (
    id uuid NOT NULL,
    template integer NOT NULL,
    accent_color text NOT NULL,
    logo bytea,
    footer_text text,
    bank_details text,
    show_amount_in_words boolean NOT NULL,
    show_signatures boolean NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_print_settings" PRIMARY KEY (id),
    CONSTRAINT "FK_print_settings_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE product_categories (
    id uuid NOT NULL,
    code text NOT NULL,
    name_ar text NOT NULL,
    name_en text,
    is_active boolean NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_product_categories" PRIMARY KEY (id),
    CONSTRAINT "FK_product_categories_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE product_images (
    id uuid NOT NULL,
    product_id uuid NOT NULL,
    content bytea NOT NULL,
    content_type text NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_product_images" PRIMARY KEY (id),
    CONSTRAINT "FK_product_images_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE product_packagings (
    id uuid NOT NULL,
    product_id uuid NOT NULL,
    unit_id uuid NOT NULL,
    factor numeric(18,4) NOT NULL,
    barcode text,
    sale_price numeric(18,4) NOT NULL,
    is_active boolean NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_product_packagings" PRIMARY KEY (id),
    CONSTRAINT "FK_product_packagings_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE products (
    id uuid NOT NULL,
    code text NOT NULL,
    name_ar text NOT NULL,
    name_en text,
    type integer NOT NULL,
    category_id uuid,
    unit_id uuid NOT NULL,
    sale_price numeric(18,4) NOT NULL,
    wholesale_price numeric(18,4),
    price_includes_tax boolean NOT NULL,
    tax_code_id uuid NOT NULL,
    reorder_level numeric(18,4),
    is_active boolean NOT NULL,
    description text,
    created_at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_products" PRIMARY KEY (id),
    CONSTRAINT "FK_products_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE projects (
    id uuid NOT NULL,
    code text NOT NULL,
    name_ar text NOT NULL,
    name_en text,
    is_active boolean NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_projects" PRIMARY KEY (id),
    CONSTRAINT "FK_projects_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE purchase_invoices (
    id uuid NOT NULL,
    supplier_id uuid NOT NULL,
    supplier_name text NOT NULL,
    supplier_invoice_number text NOT NULL,
    due_date date,
    purchase_order_id uuid,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    number text NOT NULL,
    issue_date date NOT NULL,
    branch_id uuid NOT NULL,
    warehouse_id uuid NOT NULL,
    settlement integer NOT NULL,
    total_gross numeric NOT NULL,
    total_line_discount numeric NOT NULL,
    document_discount numeric NOT NULL,
    total_net numeric NOT NULL,
    total_tax numeric NOT NULL,
    grand_total numeric NOT NULL,
    notes text,
    journal_entry_id uuid,
    idempotency_key text NOT NULL,
    status integer NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    cancelled_at timestamp with time zone,
    cancelled_by uuid,
    cancel_reason text,
    replaced_by_id uuid,
    replaces_id uuid,
    CONSTRAINT "PK_purchase_invoices" PRIMARY KEY (id),
    CONSTRAINT "FK_purchase_invoices_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE purchase_orders (
    id uuid NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    number text NOT NULL,
    issue_date date NOT NULL,
    branch_id uuid NOT NULL,
    warehouse_id uuid NOT NULL,
    settlement integer NOT NULL,
    total_gross numeric NOT NULL,
    total_line_discount numeric NOT NULL,
    document_discount numeric NOT NULL,
    total_net numeric NOT NULL,
    total_tax numeric NOT NULL,
    grand_total numeric NOT NULL,
    notes text,
    journal_entry_id uuid,
    idempotency_key text NOT NULL,
    status integer NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    cancelled_at timestamp with time zone,
    cancelled_by uuid,
    cancel_reason text,
    replaced_by_id uuid,
    replaces_id uuid,
    party_id uuid,
    party_name text,
    party_vat_number text,
    delivery_date date,
    converted_invoice_id uuid,
    converted_number text,
    CONSTRAINT "PK_purchase_orders" PRIMARY KEY (id),
    CONSTRAINT "FK_purchase_orders_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE purchase_returns (
    id uuid NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    number text NOT NULL,
    issue_date date NOT NULL,
    original_invoice_id uuid NOT NULL,
    original_number text NOT NULL,
    party_id uuid,
    party_name text NOT NULL,
    party_vat_number text,
    branch_id uuid NOT NULL,
    warehouse_id uuid NOT NULL,
    settlement integer NOT NULL,
    total_net numeric NOT NULL,
    total_tax numeric NOT NULL,
    grand_total numeric NOT NULL,
    total_cost numeric NOT NULL,
    reason text,
    notes text,
    journal_entry_id uuid,
    cost_journal_entry_id uuid,
    status integer NOT NULL,
    idempotency_key text NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    CONSTRAINT "PK_purchase_returns" PRIMARY KEY (id),
    CONSTRAINT "FK_purchase_returns_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE quotations (
    id uuid NOT NULL,
    customer_id uuid,
    customer_name text NOT NULL,
    customer_vat_number text,
    valid_until date,
    converted_invoice_id uuid,
    converted_number text,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    number text NOT NULL,
    issue_date date NOT NULL,
    branch_id uuid NOT NULL,
    warehouse_id uuid NOT NULL,
    settlement integer NOT NULL,
    total_gross numeric NOT NULL,
    total_line_discount numeric NOT NULL,
    document_discount numeric NOT NULL,
    total_net numeric NOT NULL,
    total_tax numeric NOT NULL,
    grand_total numeric NOT NULL,
    notes text,
    journal_entry_id uuid,
    idempotency_key text NOT NULL,
    status integer NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    cancelled_at timestamp with time zone,
    cancelled_by uuid,
    cancel_reason text,
    replaced_by_id uuid,
    replaces_id uuid,
    CONSTRAINT "PK_quotations" PRIMARY KEY (id),
    CONSTRAINT "FK_quotations_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE roles (
    id uuid NOT NULL,
    code text NOT NULL,
    name_ar text NOT NULL,
    name_en text,
    is_system boolean NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_roles" PRIMARY KEY (id),
    CONSTRAINT "FK_roles_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE sales_debit_notes (
    id uuid NOT NULL,
    number text NOT NULL,
    debit_type integer NOT NULL,
    issue_date date NOT NULL,
    original_invoice_id uuid NOT NULL,
    original_number text NOT NULL,
    party_id uuid,
    party_name text,
    party_vat_number text,
    branch_id uuid NOT NULL,
    warehouse_id uuid,
    settlement integer NOT NULL,
    status integer NOT NULL,
    total_net numeric NOT NULL,
    total_tax numeric NOT NULL,
    grand_total numeric NOT NULL,
    total_cost numeric NOT NULL,
    reason text NOT NULL,
    notes text,
    journal_entry_id uuid,
    cost_journal_entry_id uuid,
    idempotency_key text NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_sales_debit_notes" PRIMARY KEY (id),
    CONSTRAINT "FK_sales_debit_notes_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE sales_invoices (
    id uuid NOT NULL,
    kind integer NOT NULL,
    due_date date,
    customer_id uuid,
    customer_name text,
    customer_vat_number text,
    total_cost numeric NOT NULL,
    cost_journal_entry_id uuid,
    quotation_id uuid,
    sales_order_id uuid,
    pos_shift_id uuid,
    paid_cash numeric,
    paid_card numeric,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    number text NOT NULL,
    issue_date date NOT NULL,
    branch_id uuid NOT NULL,
    warehouse_id uuid NOT NULL,
    settlement integer NOT NULL,
    total_gross numeric NOT NULL,
    total_line_discount numeric NOT NULL,
    document_discount numeric NOT NULL,
    total_net numeric NOT NULL,
    total_tax numeric NOT NULL,
    grand_total numeric NOT NULL,
    notes text,
    journal_entry_id uuid,
    idempotency_key text NOT NULL,
    status integer NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    cancelled_at timestamp with time zone,
    cancelled_by uuid,
    cancel_reason text,
    replaced_by_id uuid,
    replaces_id uuid,
    CONSTRAINT "PK_sales_invoices" PRIMARY KEY (id),
    CONSTRAINT "FK_sales_invoices_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE sales_orders (
    id uuid NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    number text NOT NULL,
    issue_date date NOT NULL,
    branch_id uuid NOT NULL,
    warehouse_id uuid NOT NULL,
    settlement integer NOT NULL,
    total_gross numeric NOT NULL,
    total_line_discount numeric NOT NULL,
    document_discount numeric NOT NULL,
    total_net numeric NOT NULL,
    total_tax numeric NOT NULL,
    grand_total numeric NOT NULL,
    notes text,
    journal_entry_id uuid,
    idempotency_key text NOT NULL,
    status integer NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    cancelled_at timestamp with time zone,
    cancelled_by uuid,
    cancel_reason text,
    replaced_by_id uuid,
    replaces_id uuid,
    party_id uuid,
    party_name text,
    party_vat_number text,
    delivery_date date,
    converted_invoice_id uuid,
    converted_number text,
    CONSTRAINT "PK_sales_orders" PRIMARY KEY (id),
    CONSTRAINT "FK_sales_orders_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE sales_returns (
    id uuid NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    number text NOT NULL,
    issue_date date NOT NULL,
    original_invoice_id uuid NOT NULL,
    original_number text NOT NULL,
    party_id uuid,
    party_name text NOT NULL,
    party_vat_number text,
    branch_id uuid NOT NULL,
    warehouse_id uuid NOT NULL,
    settlement integer NOT NULL,
    total_net numeric NOT NULL,
    total_tax numeric NOT NULL,
    grand_total numeric NOT NULL,
    total_cost numeric NOT NULL,
    reason text,
    notes text,
    journal_entry_id uuid,
    cost_journal_entry_id uuid,
    pos_shift_id uuid,
    status integer NOT NULL,
    idempotency_key text NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    CONSTRAINT "PK_sales_returns" PRIMARY KEY (id),
    CONSTRAINT "FK_sales_returns_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE stock_balances (
    id uuid NOT NULL,
    product_id uuid NOT NULL,
    warehouse_id uuid NOT NULL,
    quantity numeric(18,4) NOT NULL,
    total_value numeric(18,2) NOT NULL,
    average_cost numeric(18,6) NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_stock_balances" PRIMARY KEY (id),
    CONSTRAINT "FK_stock_balances_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE stock_counts (
    id uuid NOT NULL,
    number text NOT NULL,
    date date NOT NULL,
    warehouse_id uuid NOT NULL,
    total_gain numeric NOT NULL,
    total_loss numeric NOT NULL,
    journal_entry_id uuid,
    notes text,
    idempotency_key text NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_stock_counts" PRIMARY KEY (id),
    CONSTRAINT "FK_stock_counts_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE stock_movements (
    id uuid NOT NULL,
    product_id uuid NOT NULL,
    warehouse_id uuid NOT NULL,
    date date NOT NULL,
    type integer NOT NULL,
    quantity_in numeric(18,4) NOT NULL,
    quantity_out numeric(18,4) NOT NULL,
    unit_cost numeric(18,6) NOT NULL,
    cost_amount numeric(18,2) NOT NULL,
    balance_after numeric(18,4) NOT NULL,
    source_type text NOT NULL,
    source_id uuid,
    reference text,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_stock_movements" PRIMARY KEY (id),
    CONSTRAINT "FK_stock_movements_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE stock_transfers (
    id uuid NOT NULL,
    number text NOT NULL,
    date date NOT NULL,
    from_warehouse_id uuid NOT NULL,
    to_warehouse_id uuid NOT NULL,
    total_value numeric NOT NULL,
    notes text,
    idempotency_key text NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_stock_transfers" PRIMARY KEY (id),
    CONSTRAINT "FK_stock_transfers_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE suppliers (
    id uuid NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    code text NOT NULL,
    name_ar text NOT NULL,
    name_en text,
    vat_number text,
    commercial_registration text,
    phone text,
    email text,
    address_building_number text,
    address_street_name text,
    address_district text,
    address_city text,
    address_postal_code text,
    address_additional_number text,
    address_country_code text NOT NULL,
    payment_terms_days integer NOT NULL,
    is_active boolean NOT NULL,
    notes text,
    created_at timestamp with time zone NOT NULL,
    CONSTRAINT "PK_suppliers" PRIMARY KEY (id),
    CONSTRAINT "FK_suppliers_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE tax_codes (
    id uuid NOT NULL,
    code text NOT NULL,
    name_ar text NOT NULL,
    name_en text,
    category integer NOT NULL,
    rate_percent numeric(9,4) NOT NULL,
    exemption_reason_code text,
    exemption_reason_ar text,
    effective_from date NOT NULL,
    effective_to date,
    is_active boolean NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_tax_codes" PRIMARY KEY (id),
    CONSTRAINT "FK_tax_codes_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE units (
    id uuid NOT NULL,
    code text NOT NULL,
    name_ar text NOT NULL,
    name_en text,
    is_active boolean NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_units" PRIMARY KEY (id),
    CONSTRAINT "FK_units_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE users (
    id uuid NOT NULL,
    user_name text NOT NULL,
    display_name text NOT NULL,
    email text,
    phone text,
    password_hash text NOT NULL,
    is_active boolean NOT NULL,
    failed_login_count integer NOT NULL,
    lockout_end_utc timestamp with time zone,
    last_login_utc timestamp with time zone,
    mfa_enabled boolean NOT NULL,
    created_at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_users" PRIMARY KEY (id),
    CONSTRAINT "FK_users_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE vehicles (
    id uuid NOT NULL,
    customer_id uuid NOT NULL,
    is_active boolean NOT NULL,
    plate_key text NOT NULL,
    plate_number text,
    vin text,
    make text NOT NULL,
    model text NOT NULL,
    year integer,
    color text,
    last_odometer integer,
    notes text,
    created_at timestamp with time zone NOT NULL,
    updated_at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_vehicles" PRIMARY KEY (id),
    CONSTRAINT "FK_vehicles_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE vouchers (
    id uuid NOT NULL,
    number text NOT NULL,
    direction integer NOT NULL,
    date date NOT NULL,
    method integer NOT NULL,
    target integer NOT NULL,
    party_id uuid,
    party_name text,
    account_id uuid,
    amount numeric NOT NULL,
    status integer NOT NULL,
    vat_amount numeric NOT NULL,
    description text NOT NULL,
    reference text,
    journal_entry_id uuid,
    idempotency_key text NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_vouchers" PRIMARY KEY (id),
    CONSTRAINT "FK_vouchers_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE warehouses (
    id uuid NOT NULL,
    branch_id uuid NOT NULL,
    code text NOT NULL,
    name_ar text NOT NULL,
    name_en text,
    is_active boolean NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_warehouses" PRIMARY KEY (id),
    CONSTRAINT "FK_warehouses_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE work_orders (
    id uuid NOT NULL,
    number text NOT NULL,
    vehicle_id uuid NOT NULL,
    customer_id uuid NOT NULL,
    status integer NOT NULL,
    received_at timestamp with time zone NOT NULL,
    received_date date NOT NULL,
    odometer_in integer,
    complaint text NOT NULL,
    diagnosis text,
    technician text,
    promised_date date,
    notes text,
    quotation_id uuid,
    quotation_number text,
    approved_at timestamp with time zone,
    approved_by_name text,
    approval_method integer,
    approval_note text,
    approved_total numeric(18,2),
    approved_fingerprint text,
    approval_recorded_by uuid,
    completed_at timestamp with time zone,
    invoice_id uuid,
    invoice_number text,
    invoice_total numeric(18,2) NOT NULL,
    paid_amount numeric(18,2) NOT NULL,
    cancelled_at timestamp with time zone,
    cancel_reason text,
    idempotency_key text NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_work_orders" PRIMARY KEY (id),
    CONSTRAINT "FK_work_orders_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE workstations (
    id uuid NOT NULL,
    machine_hash text NOT NULL,
    name text NOT NULL,
    status integer NOT NULL,
    profile integer NOT NULL,
    registered_at timestamp with time zone NOT NULL,
    last_seen_at timestamp with time zone,
    last_user_name text,
    app_version text,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_workstations" PRIMARY KEY (id),
    CONSTRAINT "FK_workstations_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE bank_matches (
    id uuid NOT NULL,
    reconciliation_id uuid NOT NULL,
    journal_line_id uuid NOT NULL,
    statement_line_id uuid,
    amount numeric NOT NULL,
    kind integer NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_bank_matches" PRIMARY KEY (id),
    CONSTRAINT "FK_bank_matches_bank_reconciliations_reconciliation_id" FOREIGN KEY (reconciliation_id) REFERENCES bank_reconciliations (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_bank_matches_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE bank_statement_lines (
    id uuid NOT NULL,
    reconciliation_id uuid NOT NULL,
    line_no integer NOT NULL,
    date date NOT NULL,
    description text NOT NULL,
    reference text,
    amount numeric NOT NULL,
    created_entry_id uuid,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_bank_statement_lines" PRIMARY KEY (id),
    CONSTRAINT "FK_bank_statement_lines_bank_reconciliations_reconciliation_id" FOREIGN KEY (reconciliation_id) REFERENCES bank_reconciliations (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_bank_statement_lines_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE depreciation_run_lines (
    id uuid NOT NULL,
    run_id uuid NOT NULL,
    asset_id uuid NOT NULL,
    amount numeric NOT NULL,
    previous_accumulated numeric NOT NULL,
    previous_through date,
    previous_status integer NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_depreciation_run_lines" PRIMARY KEY (id),
    CONSTRAINT "FK_depreciation_run_lines_depreciation_runs_run_id" FOREIGN KEY (run_id) REFERENCES depreciation_runs (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_depreciation_run_lines_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fiscal_periods (
    id uuid NOT NULL,
    fiscal_year_id uuid NOT NULL,
    number integer NOT NULL,
    start_date date NOT NULL,
    end_date date NOT NULL,
    status integer NOT NULL,
    closed_at timestamp with time zone,
    closed_by uuid,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fiscal_periods" PRIMARY KEY (id),
    CONSTRAINT "FK_fiscal_periods_fiscal_years_fiscal_year_id" FOREIGN KEY (fiscal_year_id) REFERENCES fiscal_years (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_fiscal_periods_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE fs_order_lines (
    id uuid NOT NULL,
    order_id uuid NOT NULL,
    line_no integer NOT NULL,
    product_id uuid NOT NULL,
    name text NOT NULL,
    quantity numeric(18,4) NOT NULL,
    unit_price numeric(18,4) NOT NULL,
    discount numeric(18,2) NOT NULL,
    modifiers_json text,
    modifiers_text text,
    notes text,
    status integer NOT NULL,
    station_id uuid,
    prep_mode integer NOT NULL,
    invoiced_quantity numeric(18,4) NOT NULL,
    consumed_at timestamp with time zone,
    consumed_cost numeric(18,2) NOT NULL,
    wasted boolean NOT NULL,
    created_by uuid NOT NULL,
    created_at timestamp with time zone NOT NULL,
    sent_at timestamp with time zone,
    started_at timestamp with time zone,
    ready_at timestamp with time zone,
    served_at timestamp with time zone,
    cancel_reason text,
    cancelled_by uuid,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_fs_order_lines" PRIMARY KEY (id),
    CONSTRAINT "FK_fs_order_lines_fs_orders_order_id" FOREIGN KEY (order_id) REFERENCES fs_orders (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_fs_order_lines_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE journal_lines (
    id uuid NOT NULL,
    journal_entry_id uuid NOT NULL,
    line_no integer NOT NULL,
    account_id uuid NOT NULL,
    debit numeric(18,2) NOT NULL,
    credit numeric(18,2) NOT NULL,
    debit_base numeric(18,2) NOT NULL,
    credit_base numeric(18,2) NOT NULL,
    description text,
    cost_center_id uuid,
    project_id uuid,
    is_rounding boolean NOT NULL,
    party_id uuid,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_journal_lines" PRIMARY KEY (id),
    CONSTRAINT "FK_journal_lines_journal_entries_journal_entry_id" FOREIGN KEY (journal_entry_id) REFERENCES journal_entries (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_journal_lines_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE payroll_lines (
    id uuid NOT NULL,
    run_id uuid NOT NULL,
    employee_id uuid NOT NULL,
    employee_code text NOT NULL,
    employee_name text NOT NULL,
    days integer NOT NULL,
    basic numeric NOT NULL,
    housing numeric NOT NULL,
    transport numeric NOT NULL,
    other_allowance numeric NOT NULL,
    overtime numeric NOT NULL,
    bonus numeric NOT NULL,
    absence_deduction numeric NOT NULL,
    advance_deduction numeric NOT NULL,
    other_deduction numeric NOT NULL,
    gosi_employee numeric NOT NULL,
    gosi_employer numeric NOT NULL,
    gosi integer NOT NULL,
    payment_method integer NOT NULL,
    iban text,
    notes text,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_payroll_lines" PRIMARY KEY (id),
    CONSTRAINT "FK_payroll_lines_payroll_runs_run_id" FOREIGN KEY (run_id) REFERENCES payroll_runs (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_payroll_lines_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE product_barcodes (
    product_id uuid NOT NULL,
    barcode text NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_product_barcodes" PRIMARY KEY (product_id, barcode),
    CONSTRAINT "FK_product_barcodes_products_product_id" FOREIGN KEY (product_id) REFERENCES products (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE purchase_invoice_lines (
    id uuid NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    document_id uuid NOT NULL,
    line_no integer NOT NULL,
    product_id uuid NOT NULL,
    product_code text,
    description text NOT NULL,
    is_stock boolean NOT NULL,
    quantity numeric(18,4) NOT NULL,
    unit_price numeric(18,4) NOT NULL,
    price_includes_tax boolean NOT NULL,
    gross_amount numeric NOT NULL,
    line_discount numeric NOT NULL,
    document_discount_share numeric NOT NULL,
    net_amount numeric NOT NULL,
    tax_code_id uuid NOT NULL,
    tax_category integer NOT NULL,
    tax_rate numeric(9,4) NOT NULL,
    tax_amount numeric NOT NULL,
    total_amount numeric NOT NULL,
    cost_amount numeric NOT NULL,
    unit_code text,
    unit_factor numeric(18,4) NOT NULL,
    CONSTRAINT "PK_purchase_invoice_lines" PRIMARY KEY (id),
    CONSTRAINT "FK_purchase_invoice_lines_purchase_invoices_document_id" FOREIGN KEY (document_id) REFERENCES purchase_invoices (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_purchase_invoice_lines_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE purchase_order_lines (
    id uuid NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    document_id uuid NOT NULL,
    line_no integer NOT NULL,
    product_id uuid NOT NULL,
    product_code text,
    description text NOT NULL,
    is_stock boolean NOT NULL,
    quantity numeric(18,4) NOT NULL,
    unit_price numeric(18,4) NOT NULL,
    price_includes_tax boolean NOT NULL,
    gross_amount numeric NOT NULL,
    line_discount numeric NOT NULL,
    document_discount_share numeric NOT NULL,
    net_amount numeric NOT NULL,
    tax_code_id uuid NOT NULL,
    tax_category integer NOT NULL,
    tax_rate numeric(9,4) NOT NULL,
    tax_amount numeric NOT NULL,
    total_amount numeric NOT NULL,
    cost_amount numeric NOT NULL,
    unit_code text,
    unit_factor numeric(18,4) NOT NULL,
    CONSTRAINT "PK_purchase_order_lines" PRIMARY KEY (id),
    CONSTRAINT "FK_purchase_order_lines_purchase_orders_document_id" FOREIGN KEY (document_id) REFERENCES purchase_orders (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_purchase_order_lines_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE purchase_return_lines (
    id uuid NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    document_id uuid NOT NULL,
    line_no integer NOT NULL,
    original_line_no integer NOT NULL,
    product_id uuid NOT NULL,
    product_code text,
    description text NOT NULL,
    is_stock boolean NOT NULL,
    quantity numeric(18,4) NOT NULL,
    unit_price numeric(18,4) NOT NULL,
    net_amount numeric NOT NULL,
    tax_category integer NOT NULL,
    tax_rate numeric(9,4) NOT NULL,
    tax_amount numeric NOT NULL,
    total_amount numeric NOT NULL,
    cost_amount numeric NOT NULL,
    unit_code text,
    unit_factor numeric(18,4) NOT NULL,
    CONSTRAINT "PK_purchase_return_lines" PRIMARY KEY (id),
    CONSTRAINT "FK_purchase_return_lines_purchase_returns_document_id" FOREIGN KEY (document_id) REFERENCES purchase_returns (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_purchase_return_lines_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE quotation_lines (
    id uuid NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    document_id uuid NOT NULL,
    line_no integer NOT NULL,
    product_id uuid NOT NULL,
    product_code text,
    description text NOT NULL,
    is_stock boolean NOT NULL,
    quantity numeric(18,4) NOT NULL,
    unit_price numeric(18,4) NOT NULL,
    price_includes_tax boolean NOT NULL,
    gross_amount numeric NOT NULL,
    line_discount numeric NOT NULL,
    document_discount_share numeric NOT NULL,
    net_amount numeric NOT NULL,
    tax_code_id uuid NOT NULL,
    tax_category integer NOT NULL,
    tax_rate numeric(9,4) NOT NULL,
    tax_amount numeric NOT NULL,
    total_amount numeric NOT NULL,
    cost_amount numeric NOT NULL,
    unit_code text,
    unit_factor numeric(18,4) NOT NULL,
    CONSTRAINT "PK_quotation_lines" PRIMARY KEY (id),
    CONSTRAINT "FK_quotation_lines_quotations_document_id" FOREIGN KEY (document_id) REFERENCES quotations (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_quotation_lines_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE role_permissions (
    role_id uuid NOT NULL,
    permission text NOT NULL,
    CONSTRAINT "PK_role_permissions" PRIMARY KEY (role_id, permission),
    CONSTRAINT "FK_role_permissions_roles_role_id" FOREIGN KEY (role_id) REFERENCES roles (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE sales_debit_note_lines (
    id uuid NOT NULL,
    document_id uuid NOT NULL,
    line_no integer NOT NULL,
    original_line_no integer NOT NULL,
    product_id uuid,
    description text NOT NULL,
    is_stock boolean NOT NULL,
    quantity numeric(18,4) NOT NULL,
    unit_price numeric(18,6) NOT NULL,
    tax_category integer NOT NULL,
    tax_rate numeric(9,4) NOT NULL,
    tax_code_id uuid NOT NULL,
    net_amount numeric NOT NULL,
    tax_amount numeric NOT NULL,
    total_amount numeric NOT NULL,
    cost_amount numeric NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_sales_debit_note_lines" PRIMARY KEY (id),
    CONSTRAINT "FK_sales_debit_note_lines_sales_debit_notes_document_id" FOREIGN KEY (document_id) REFERENCES sales_debit_notes (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_sales_debit_note_lines_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE sales_invoice_lines (
    id uuid NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    document_id uuid NOT NULL,
    line_no integer NOT NULL,
    product_id uuid NOT NULL,
    product_code text,
    description text NOT NULL,
    is_stock boolean NOT NULL,
    quantity numeric(18,4) NOT NULL,
    unit_price numeric(18,4) NOT NULL,
    price_includes_tax boolean NOT NULL,
    gross_amount numeric NOT NULL,
    line_discount numeric NOT NULL,
    document_discount_share numeric NOT NULL,
    net_amount numeric NOT NULL,
    tax_code_id uuid NOT NULL,
    tax_category integer NOT NULL,
    tax_rate numeric(9,4) NOT NULL,
    tax_amount numeric NOT NULL,
    total_amount numeric NOT NULL,
    cost_amount numeric NOT NULL,
    unit_code text,
    unit_factor numeric(18,4) NOT NULL,
    CONSTRAINT "PK_sales_invoice_lines" PRIMARY KEY (id),
    CONSTRAINT "FK_sales_invoice_lines_sales_invoices_document_id" FOREIGN KEY (document_id) REFERENCES sales_invoices (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_sales_invoice_lines_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE sales_order_lines (
    id uuid NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    document_id uuid NOT NULL,
    line_no integer NOT NULL,
    product_id uuid NOT NULL,
    product_code text,
    description text NOT NULL,
    is_stock boolean NOT NULL,
    quantity numeric(18,4) NOT NULL,
    unit_price numeric(18,4) NOT NULL,
    price_includes_tax boolean NOT NULL,
    gross_amount numeric NOT NULL,
    line_discount numeric NOT NULL,
    document_discount_share numeric NOT NULL,
    net_amount numeric NOT NULL,
    tax_code_id uuid NOT NULL,
    tax_category integer NOT NULL,
    tax_rate numeric(9,4) NOT NULL,
    tax_amount numeric NOT NULL,
    total_amount numeric NOT NULL,
    cost_amount numeric NOT NULL,
    unit_code text,
    unit_factor numeric(18,4) NOT NULL,
    CONSTRAINT "PK_sales_order_lines" PRIMARY KEY (id),
    CONSTRAINT "FK_sales_order_lines_sales_orders_document_id" FOREIGN KEY (document_id) REFERENCES sales_orders (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_sales_order_lines_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE sales_return_lines (
    id uuid NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    document_id uuid NOT NULL,
    line_no integer NOT NULL,
    original_line_no integer NOT NULL,
    product_id uuid NOT NULL,
    product_code text,
    description text NOT NULL,
    is_stock boolean NOT NULL,
    quantity numeric(18,4) NOT NULL,
    unit_price numeric(18,4) NOT NULL,
    net_amount numeric NOT NULL,
    tax_category integer NOT NULL,
    tax_rate numeric(9,4) NOT NULL,
    tax_amount numeric NOT NULL,
    total_amount numeric NOT NULL,
    cost_amount numeric NOT NULL,
    unit_code text,
    unit_factor numeric(18,4) NOT NULL,
    CONSTRAINT "PK_sales_return_lines" PRIMARY KEY (id),
    CONSTRAINT "FK_sales_return_lines_sales_returns_document_id" FOREIGN KEY (document_id) REFERENCES sales_returns (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_sales_return_lines_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE stock_count_lines (
    id uuid NOT NULL,
    document_id uuid NOT NULL,
    line_no integer NOT NULL,
    product_id uuid NOT NULL,
    product_code text NOT NULL,
    description text NOT NULL,
    system_quantity numeric(18,4) NOT NULL,
    counted_quantity numeric(18,4) NOT NULL,
    difference numeric(18,4) NOT NULL,
    value_difference numeric NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_stock_count_lines" PRIMARY KEY (id),
    CONSTRAINT "FK_stock_count_lines_stock_counts_document_id" FOREIGN KEY (document_id) REFERENCES stock_counts (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_stock_count_lines_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE stock_transfer_lines (
    id uuid NOT NULL,
    document_id uuid NOT NULL,
    line_no integer NOT NULL,
    product_id uuid NOT NULL,
    product_code text NOT NULL,
    description text NOT NULL,
    quantity numeric(18,4) NOT NULL,
    cost_amount numeric NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_stock_transfer_lines" PRIMARY KEY (id),
    CONSTRAINT "FK_stock_transfer_lines_stock_transfers_document_id" FOREIGN KEY (document_id) REFERENCES stock_transfers (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_stock_transfer_lines_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE user_roles (
    user_id uuid NOT NULL,
    role_id uuid NOT NULL,
    CONSTRAINT "PK_user_roles" PRIMARY KEY (user_id, role_id),
    CONSTRAINT "FK_user_roles_users_user_id" FOREIGN KEY (user_id) REFERENCES users (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE
);


CREATE TABLE work_order_part_moves (
    id uuid NOT NULL,
    work_order_id uuid NOT NULL,
    product_id uuid NOT NULL,
    quantity numeric(18,4) NOT NULL,
    transfer_id uuid NOT NULL,
    transfer_number text NOT NULL,
    move_date date NOT NULL,
    created_at timestamp with time zone NOT NULL,
    version integer NOT NULL,
    tenant_id uuid NOT NULL,
    CONSTRAINT "PK_work_order_part_moves" PRIMARY KEY (id),
    CONSTRAINT "FK_work_order_part_moves_tenants_tenant_id" FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT DEFERRABLE INITIALLY IMMEDIATE,
    CONSTRAINT "FK_work_order_part_moves_work_orders_work_order_id" FOREIGN KEY (work_order_id) REFERENCES work_orders (id) ON DELETE CASCADE DEFERRABLE INITIALLY IMMEDIATE
);


CREATE INDEX "IX_account_mappings_tenant_id" ON account_mappings (tenant_id);


CREATE INDEX "IX_accounts_tenant_id" ON accounts (tenant_id);


CREATE INDEX "IX_approval_requests_tenant_id" ON approval_requests (tenant_id);


CREATE INDEX "IX_audit_logs_tenant_id" ON audit_logs (tenant_id);


CREATE INDEX "IX_bank_accounts_tenant_id" ON bank_accounts (tenant_id);


CREATE INDEX "IX_bank_matches_reconciliation_id" ON bank_matches (reconciliation_id);


CREATE INDEX "IX_bank_matches_tenant_id" ON bank_matches (tenant_id);


CREATE INDEX "IX_bank_reconciliations_tenant_id" ON bank_reconciliations (tenant_id);


CREATE INDEX "IX_bank_statement_lines_reconciliation_id" ON bank_statement_lines (reconciliation_id);


CREATE INDEX "IX_bank_statement_lines_tenant_id" ON bank_statement_lines (tenant_id);


CREATE INDEX "IX_branches_tenant_id" ON branches (tenant_id);


CREATE INDEX "IX_cost_centers_tenant_id" ON cost_centers (tenant_id);


CREATE INDEX "IX_customers_tenant_id" ON customers (tenant_id);


CREATE INDEX "IX_depreciation_run_lines_run_id" ON depreciation_run_lines (run_id);


CREATE INDEX "IX_depreciation_run_lines_tenant_id" ON depreciation_run_lines (tenant_id);


CREATE INDEX "IX_depreciation_runs_tenant_id" ON depreciation_runs (tenant_id);


CREATE INDEX "IX_einvoice_devices_tenant_id" ON einvoice_devices (tenant_id);


CREATE INDEX "IX_einvoice_documents_tenant_id" ON einvoice_documents (tenant_id);


CREATE INDEX "IX_employees_tenant_id" ON employees (tenant_id);


CREATE INDEX "IX_fiscal_periods_fiscal_year_id" ON fiscal_periods (fiscal_year_id);


CREATE INDEX "IX_fiscal_periods_tenant_id" ON fiscal_periods (tenant_id);


CREATE INDEX "IX_fiscal_years_tenant_id" ON fiscal_years (tenant_id);


CREATE INDEX "IX_fixed_assets_tenant_id" ON fixed_assets (tenant_id);


CREATE INDEX "IX_fs_branch_settings_tenant_id" ON fs_branch_settings (tenant_id);


CREATE INDEX "IX_fs_category_modifier_groups_tenant_id" ON fs_category_modifier_groups (tenant_id);


CREATE INDEX "IX_fs_item_modifier_groups_tenant_id" ON fs_item_modifier_groups (tenant_id);


CREATE INDEX "IX_fs_kitchen_tickets_tenant_id" ON fs_kitchen_tickets (tenant_id);


CREATE INDEX "IX_fs_menu_items_tenant_id" ON fs_menu_items (tenant_id);


CREATE INDEX "IX_fs_modifier_groups_tenant_id" ON fs_modifier_groups (tenant_id);


CREATE INDEX "IX_fs_modifier_options_tenant_id" ON fs_modifier_options (tenant_id);


CREATE INDEX "IX_fs_option_ingredients_tenant_id" ON fs_option_ingredients (tenant_id);


CREATE INDEX "IX_fs_order_events_tenant_id" ON fs_order_events (tenant_id);


CREATE INDEX "IX_fs_order_lines_order_id" ON fs_order_lines (order_id);


CREATE INDEX "IX_fs_order_lines_tenant_id" ON fs_order_lines (tenant_id);


CREATE INDEX "IX_fs_order_payments_tenant_id" ON fs_order_payments (tenant_id);


CREATE INDEX "IX_fs_orders_tenant_id" ON fs_orders (tenant_id);


CREATE INDEX "IX_fs_pre_orders_tenant_id" ON fs_pre_orders (tenant_id);


CREATE INDEX "IX_fs_production_batches_tenant_id" ON fs_production_batches (tenant_id);


CREATE INDEX "IX_fs_recipe_lines_tenant_id" ON fs_recipe_lines (tenant_id);


CREATE INDEX "IX_fs_stations_tenant_id" ON fs_stations (tenant_id);


CREATE INDEX "IX_fs_tables_tenant_id" ON fs_tables (tenant_id);


CREATE INDEX "IX_grocery_expiry_batches_tenant_id" ON grocery_expiry_batches (tenant_id);


CREATE INDEX "IX_grocery_held_carts_tenant_id" ON grocery_held_carts (tenant_id);


CREATE INDEX "IX_grocery_product_settings_tenant_id" ON grocery_product_settings (tenant_id);


CREATE INDEX "IX_journal_entries_tenant_id" ON journal_entries (tenant_id);


CREATE INDEX "IX_journal_lines_journal_entry_id" ON journal_lines (journal_entry_id);


CREATE INDEX "IX_journal_lines_tenant_id" ON journal_lines (tenant_id);


CREATE INDEX "IX_number_sequences_tenant_id" ON number_sequences (tenant_id);


CREATE INDEX "IX_payroll_lines_run_id" ON payroll_lines (run_id);


CREATE INDEX "IX_payroll_lines_tenant_id" ON payroll_lines (tenant_id);


CREATE INDEX "IX_payroll_runs_tenant_id" ON payroll_runs (tenant_id);


CREATE INDEX "IX_pos_cash_movements_tenant_id" ON pos_cash_movements (tenant_id);


CREATE INDEX "IX_pos_shifts_tenant_id" ON pos_shifts (tenant_id);


CREATE INDEX "IX_print_settings_tenant_id" ON print_settings (tenant_id);


CREATE INDEX "IX_product_categories_tenant_id" ON product_categories (tenant_id);


CREATE INDEX "IX_product_images_tenant_id" ON product_images (tenant_id);


CREATE INDEX "IX_product_packagings_tenant_id" ON product_packagings (tenant_id);


CREATE INDEX "IX_products_tenant_id" ON products (tenant_id);


CREATE INDEX "IX_projects_tenant_id" ON projects (tenant_id);


CREATE INDEX "IX_purchase_invoice_lines_document_id" ON purchase_invoice_lines (document_id);


CREATE INDEX "IX_purchase_invoice_lines_tenant_id" ON purchase_invoice_lines (tenant_id);


CREATE INDEX "IX_purchase_invoices_tenant_id" ON purchase_invoices (tenant_id);


CREATE INDEX "IX_purchase_order_lines_document_id" ON purchase_order_lines (document_id);


CREATE INDEX "IX_purchase_order_lines_tenant_id" ON purchase_order_lines (tenant_id);


CREATE INDEX "IX_purchase_orders_tenant_id" ON purchase_orders (tenant_id);


CREATE INDEX "IX_purchase_return_lines_document_id" ON purchase_return_lines (document_id);


CREATE INDEX "IX_purchase_return_lines_tenant_id" ON purchase_return_lines (tenant_id);


CREATE INDEX "IX_purchase_returns_tenant_id" ON purchase_returns (tenant_id);


CREATE INDEX "IX_quotation_lines_document_id" ON quotation_lines (document_id);


CREATE INDEX "IX_quotation_lines_tenant_id" ON quotation_lines (tenant_id);


CREATE INDEX "IX_quotations_tenant_id" ON quotations (tenant_id);


CREATE INDEX "IX_roles_tenant_id" ON roles (tenant_id);


CREATE INDEX "IX_sales_debit_note_lines_document_id" ON sales_debit_note_lines (document_id);


CREATE INDEX "IX_sales_debit_note_lines_tenant_id" ON sales_debit_note_lines (tenant_id);


CREATE INDEX "IX_sales_debit_notes_tenant_id" ON sales_debit_notes (tenant_id);


CREATE INDEX "IX_sales_invoice_lines_document_id" ON sales_invoice_lines (document_id);


CREATE INDEX "IX_sales_invoice_lines_tenant_id" ON sales_invoice_lines (tenant_id);


CREATE INDEX "IX_sales_invoices_tenant_id" ON sales_invoices (tenant_id);


CREATE INDEX "IX_sales_order_lines_document_id" ON sales_order_lines (document_id);


CREATE INDEX "IX_sales_order_lines_tenant_id" ON sales_order_lines (tenant_id);


CREATE INDEX "IX_sales_orders_tenant_id" ON sales_orders (tenant_id);


CREATE INDEX "IX_sales_return_lines_document_id" ON sales_return_lines (document_id);


CREATE INDEX "IX_sales_return_lines_tenant_id" ON sales_return_lines (tenant_id);


CREATE INDEX "IX_sales_returns_tenant_id" ON sales_returns (tenant_id);


CREATE UNIQUE INDEX "IX_stock_balances_tenant_id_product_id_warehouse_id" ON stock_balances (tenant_id, product_id, warehouse_id);


CREATE INDEX "IX_stock_count_lines_document_id" ON stock_count_lines (document_id);


CREATE INDEX "IX_stock_count_lines_tenant_id" ON stock_count_lines (tenant_id);


CREATE INDEX "IX_stock_counts_tenant_id" ON stock_counts (tenant_id);


CREATE INDEX "IX_stock_movements_tenant_id" ON stock_movements (tenant_id);


CREATE INDEX "IX_stock_transfer_lines_document_id" ON stock_transfer_lines (document_id);


CREATE INDEX "IX_stock_transfer_lines_tenant_id" ON stock_transfer_lines (tenant_id);


CREATE INDEX "IX_stock_transfers_tenant_id" ON stock_transfers (tenant_id);


CREATE INDEX "IX_suppliers_tenant_id" ON suppliers (tenant_id);


CREATE INDEX "IX_tax_codes_tenant_id" ON tax_codes (tenant_id);


CREATE INDEX "IX_units_tenant_id" ON units (tenant_id);


CREATE INDEX "IX_users_tenant_id" ON users (tenant_id);


CREATE INDEX "IX_vehicles_tenant_id" ON vehicles (tenant_id);


CREATE INDEX "IX_vouchers_tenant_id" ON vouchers (tenant_id);


CREATE INDEX "IX_warehouses_tenant_id" ON warehouses (tenant_id);


CREATE INDEX "IX_work_order_part_moves_tenant_id" ON work_order_part_moves (tenant_id);


CREATE INDEX "IX_work_order_part_moves_work_order_id" ON work_order_part_moves (work_order_id);


CREATE INDEX "IX_work_orders_tenant_id" ON work_orders (tenant_id);


CREATE INDEX "IX_workstations_tenant_id" ON workstations (tenant_id);

CREATE TABLE db_instance (
    id uuid NOT NULL,
    kind text NOT NULL,
    created_at timestamp with time zone NOT NULL,
    CONSTRAINT "PK_db_instance" PRIMARY KEY (id)
);
