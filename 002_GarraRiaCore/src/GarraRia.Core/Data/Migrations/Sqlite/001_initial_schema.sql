-- Version 1: the whole schema of a new file. schema_migrations and db_info are made by Database.cs.
-- Column types drive SqliteDataReader: MONEY = decimal kept as integer cents, BOOLEAN = bool,
-- DATETIME = local-time text 'yyyy-MM-dd HH:mm:ss.fff'. Strings never get a DATE type.
-- Every merchant_id cascades, so that the rollback of a failed first-run setup (DELETE FROM merchants)
-- takes the menu and tables it had already made with it.
CREATE TABLE merchants (
  id TEXT NOT NULL PRIMARY KEY,
  name TEXT NOT NULL,
  slug TEXT,
  logo_url TEXT,
  cover_image_url TEXT,
  default_language_code TEXT,
  region TEXT,
  currency_code TEXT NOT NULL DEFAULT 'USD',
  settings TEXT,
  restaurant_type TEXT,
  order_number_type TEXT NOT NULL DEFAULT 'TIMESTAMP',
  supported_languages TEXT,
  timezone TEXT,
  taxes TEXT,
  address TEXT,
  phone TEXT,
  email TEXT,
  website TEXT,
  is_active BOOLEAN NOT NULL DEFAULT 1,
  created_at DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f','now','localtime')),
  updated_at DATETIME
);
CREATE TABLE app_settings (
  key TEXT NOT NULL PRIMARY KEY,
  value TEXT,
  updated_at DATETIME
);
CREATE TABLE users (
  id TEXT NOT NULL PRIMARY KEY,
  username TEXT NOT NULL COLLATE NOCASE UNIQUE,
  password_hash TEXT NOT NULL,
  pin_hash TEXT,
  display_name TEXT,
  role INTEGER NOT NULL DEFAULT 0,
  is_active BOOLEAN NOT NULL DEFAULT 1,
  last_login_at DATETIME,
  updated_at DATETIME,
  created_at DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f','now','localtime'))
);
CREATE TABLE languages (
  code TEXT NOT NULL PRIMARY KEY,
  name TEXT,
  native_name TEXT,
  flag_emoji TEXT,
  is_active BOOLEAN NOT NULL DEFAULT 1,
  is_default BOOLEAN NOT NULL DEFAULT 0,
  sort_order INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE categories (
  id TEXT NOT NULL PRIMARY KEY,
  merchant_id TEXT REFERENCES merchants(id) ON DELETE CASCADE,
  code TEXT UNIQUE,
  default_name TEXT NOT NULL,
  default_description TEXT,
  image_url TEXT,
  icon_name TEXT,
  icon_background_color TEXT,
  sort_order INTEGER NOT NULL DEFAULT 0,
  is_active BOOLEAN NOT NULL DEFAULT 1,
  created_at DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f','now','localtime')),
  updated_at DATETIME
);
-- Deleting a category leaves its items uncategorised (category_id IS NULL).
CREATE TABLE items (
  id TEXT NOT NULL PRIMARY KEY,
  merchant_id TEXT REFERENCES merchants(id) ON DELETE CASCADE,
  category_id TEXT REFERENCES categories(id) ON DELETE SET NULL,
  code TEXT UNIQUE,
  default_name TEXT NOT NULL,
  default_description TEXT,
  base_price MONEY NOT NULL DEFAULT 0,
  original_price MONEY,
  image_large_url TEXT,
  image_small_url TEXT,
  is_available BOOLEAN NOT NULL DEFAULT 1,
  is_recommended BOOLEAN NOT NULL DEFAULT 0,
  is_best_seller BOOLEAN NOT NULL DEFAULT 0,
  is_spicy BOOLEAN NOT NULL DEFAULT 0,
  is_vegetarian BOOLEAN NOT NULL DEFAULT 0,
  is_vegan BOOLEAN NOT NULL DEFAULT 0,
  is_gluten_free BOOLEAN NOT NULL DEFAULT 0,
  sort_order INTEGER NOT NULL DEFAULT 0,
  is_active BOOLEAN NOT NULL DEFAULT 1,
  total_sold INTEGER NOT NULL DEFAULT 0,
  allergens TEXT,
  nutritional_info TEXT,
  created_at DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f','now','localtime')),
  updated_at DATETIME
);
CREATE TABLE modifier_groups (
  id TEXT NOT NULL PRIMARY KEY,
  merchant_id TEXT REFERENCES merchants(id) ON DELETE CASCADE,
  name TEXT NOT NULL,
  description TEXT,
  selection_type TEXT NOT NULL DEFAULT 'SINGLE',
  is_required BOOLEAN NOT NULL DEFAULT 0,
  min_selections INTEGER NOT NULL DEFAULT 0,
  max_selections INTEGER,
  sort_order INTEGER NOT NULL DEFAULT 0,
  is_active BOOLEAN NOT NULL DEFAULT 1,
  created_at DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f','now','localtime')),
  updated_at DATETIME
);
CREATE TABLE modifier_options (
  id TEXT NOT NULL PRIMARY KEY,
  group_id TEXT NOT NULL REFERENCES modifier_groups(id) ON DELETE CASCADE,
  name TEXT NOT NULL,
  description TEXT,
  price_adjustment MONEY NOT NULL DEFAULT 0,
  is_default BOOLEAN NOT NULL DEFAULT 0,
  sort_order INTEGER NOT NULL DEFAULT 0,
  is_active BOOLEAN NOT NULL DEFAULT 1,
  created_at DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f','now','localtime')),
  updated_at DATETIME
);
CREATE TABLE item_modifier_groups (
  item_id TEXT NOT NULL REFERENCES items(id) ON DELETE CASCADE,
  modifier_group_id TEXT NOT NULL REFERENCES modifier_groups(id) ON DELETE CASCADE,
  sort_order INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (item_id, modifier_group_id)
);
-- ReleaseTable deletes the session before it clears current_session_id, hence SET NULL.
CREATE TABLE tables (
  id TEXT NOT NULL PRIMARY KEY,
  merchant_id TEXT REFERENCES merchants(id) ON DELETE CASCADE,
  table_number TEXT NOT NULL UNIQUE,
  display_name TEXT,
  capacity INTEGER NOT NULL DEFAULT 4,
  table_shape TEXT NOT NULL DEFAULT 'square',
  is_active BOOLEAN NOT NULL DEFAULT 1,
  status TEXT NOT NULL DEFAULT 'AVAILABLE',
  qr_code_token TEXT UNIQUE,
  local TEXT,
  position_x INTEGER,
  position_y INTEGER,
  current_session_id TEXT REFERENCES table_sessions(id) ON DELETE SET NULL,
  locked_at DATETIME,
  locked_by TEXT,
  notes TEXT,
  created_at DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f','now','localtime')),
  updated_at DATETIME
);
-- User ids (leader_user_id, operator_id, orders.created_by) carry no foreign key: staff can be
-- deleted and the history keeps the id.
CREATE TABLE table_sessions (
  id TEXT NOT NULL PRIMARY KEY,
  merchant_id TEXT REFERENCES merchants(id) ON DELETE CASCADE,
  table_id TEXT NOT NULL REFERENCES tables(id) ON DELETE CASCADE,
  table_number TEXT,
  status TEXT NOT NULL DEFAULT 'ACTIVE',
  participant_count INTEGER NOT NULL DEFAULT 1,
  pin_code TEXT,
  leader_user_id TEXT,
  started_at DATETIME,
  locked_at DATETIME,
  completed_at DATETIME,
  expires_at DATETIME,
  kitchen_notes TEXT,
  created_at DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f','now','localtime')),
  updated_at DATETIME
);
-- session_id logs the id of a session that has just been deleted, so it has no foreign key.
CREATE TABLE table_operations_log (
  id TEXT NOT NULL PRIMARY KEY,
  table_id TEXT REFERENCES tables(id) ON DELETE CASCADE,
  merchant_id TEXT,
  operator_id TEXT,
  operation_type TEXT NOT NULL,
  previous_status TEXT,
  new_status TEXT,
  session_id TEXT,
  notes TEXT,
  created_at DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f','now','localtime'))
);
-- birthday is 'yyyy-MM-dd' text.
CREATE TABLE members (
  id TEXT NOT NULL PRIMARY KEY,
  merchant_id TEXT REFERENCES merchants(id) ON DELETE CASCADE,
  member_no TEXT COLLATE NOCASE UNIQUE,
  name TEXT NOT NULL,
  phone TEXT UNIQUE,
  email TEXT,
  birthday TEXT,
  level INTEGER NOT NULL DEFAULT 0,
  points INTEGER NOT NULL DEFAULT 0,
  total_spent MONEY NOT NULL DEFAULT 0,
  visit_count INTEGER NOT NULL DEFAULT 0,
  last_visit_at DATETIME,
  notes TEXT,
  is_active BOOLEAN NOT NULL DEFAULT 1,
  created_at DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f','now','localtime')),
  updated_at DATETIME
);
-- business_date is 'yyyy-MM-dd' text. A deleted table, session or member leaves its orders in history.
CREATE TABLE orders (
  id TEXT NOT NULL PRIMARY KEY,
  merchant_id TEXT REFERENCES merchants(id) ON DELETE CASCADE,
  session_id TEXT REFERENCES table_sessions(id) ON DELETE SET NULL,
  table_id TEXT REFERENCES tables(id) ON DELETE SET NULL,
  table_number TEXT,
  order_number TEXT NOT NULL UNIQUE,
  order_type TEXT NOT NULL DEFAULT 'DINE_IN',
  subtotal MONEY NOT NULL DEFAULT 0,
  tax_amount MONEY NOT NULL DEFAULT 0,
  tip_amount MONEY NOT NULL DEFAULT 0,
  discount_amount MONEY NOT NULL DEFAULT 0,
  total_amount MONEY NOT NULL DEFAULT 0,
  tax_details TEXT,
  paid BOOLEAN NOT NULL DEFAULT 0,
  payment_method TEXT,
  paid_at DATETIME,
  payment_status TEXT NOT NULL DEFAULT 'PENDING',
  status TEXT NOT NULL DEFAULT 'PENDING',
  last_printed_round INTEGER NOT NULL DEFAULT 0,
  kitchen_notes TEXT,
  customer_notes TEXT,
  customer_name TEXT,
  customer_phone TEXT,
  customer_email TEXT,
  member_id TEXT REFERENCES members(id) ON DELETE SET NULL,
  points_earned INTEGER NOT NULL DEFAULT 0,
  points_redeemed INTEGER NOT NULL DEFAULT 0,
  cancelled_by TEXT,
  discount_approved_by TEXT,
  refunded_at DATETIME,
  refunded_by TEXT,
  refund_reason TEXT,
  created_at DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f','now','localtime')),
  business_date TEXT,
  created_by TEXT,
  created_by_name TEXT,
  guest_count INTEGER,
  updated_at DATETIME,
  deleted_at DATETIME
);
-- Everything hanging off an order goes with it (ResetStore deletes only orders); a deleted menu
-- item leaves its sold lines with item_id NULL.
CREATE TABLE order_items (
  id TEXT NOT NULL PRIMARY KEY,
  order_id TEXT NOT NULL REFERENCES orders(id) ON DELETE CASCADE,
  item_id TEXT REFERENCES items(id) ON DELETE SET NULL,
  participant_id TEXT,
  participant_nickname TEXT,
  item_code TEXT,
  item_name TEXT NOT NULL,
  item_description TEXT,
  item_image_url TEXT,
  unit_price MONEY NOT NULL DEFAULT 0,
  modifiers_price MONEY NOT NULL DEFAULT 0,
  quantity INTEGER NOT NULL DEFAULT 1,
  line_total MONEY NOT NULL DEFAULT 0,
  selected_modifiers TEXT,
  special_instructions TEXT,
  preparation_status TEXT NOT NULL DEFAULT 'PENDING',
  submitted_at DATETIME,
  submission_round INTEGER NOT NULL DEFAULT 1,
  voided_by TEXT,
  created_at DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f','now','localtime')),
  updated_at DATETIME
);
-- exchange_rate is text ('0.######'): only money goes in a MONEY column.
CREATE TABLE payments (
  id TEXT NOT NULL PRIMARY KEY,
  order_id TEXT NOT NULL REFERENCES orders(id) ON DELETE CASCADE,
  transaction_id TEXT,
  amount MONEY NOT NULL DEFAULT 0,
  tendered_amount MONEY,
  change_amount MONEY,
  currency TEXT,
  foreign_amount MONEY,
  exchange_rate TEXT,
  payment_method TEXT NOT NULL,
  card_brand TEXT,
  card_last_four TEXT,
  status TEXT NOT NULL DEFAULT 'COMPLETED',
  failure_reason TEXT,
  processed_at DATETIME,
  participant_id TEXT,
  participant_nickname TEXT,
  is_leader_payment BOOLEAN NOT NULL DEFAULT 0,
  provider_response TEXT,
  created_at DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f','now','localtime')),
  updated_at DATETIME
);
CREATE TABLE split_bill_references (
  id TEXT NOT NULL PRIMARY KEY,
  order_id TEXT NOT NULL REFERENCES orders(id) ON DELETE CASCADE,
  participant_id TEXT,
  participant_nickname TEXT,
  subtotal MONEY NOT NULL DEFAULT 0,
  tax_share MONEY NOT NULL DEFAULT 0,
  tip_share MONEY NOT NULL DEFAULT 0,
  total_share MONEY NOT NULL DEFAULT 0,
  is_paid BOOLEAN NOT NULL DEFAULT 0,
  paid_by_leader BOOLEAN NOT NULL DEFAULT 0,
  created_at DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f','now','localtime'))
);
CREATE TABLE card_charges (
  id TEXT NOT NULL PRIMARY KEY,
  order_id TEXT REFERENCES orders(id) ON DELETE CASCADE,
  order_number TEXT,
  amount MONEY NOT NULL DEFAULT 0,
  currency TEXT,
  payment_method TEXT,
  transaction_id TEXT,
  provider TEXT,
  card_brand TEXT,
  card_last_four TEXT,
  status TEXT NOT NULL DEFAULT 'PENDING',
  note TEXT,
  operator_name TEXT,
  created_at DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f','now','localtime')),
  resolved_at DATETIME
);
CREATE TABLE printers (
  id TEXT NOT NULL PRIMARY KEY,
  merchant_id TEXT REFERENCES merchants(id) ON DELETE CASCADE,
  name TEXT NOT NULL,
  location TEXT NOT NULL DEFAULT 'FRONT',
  connection_type TEXT NOT NULL DEFAULT 'NETWORK',
  ip_address TEXT,
  port TEXT DEFAULT '9100',
  usb_system_name TEXT,
  is_auto_print BOOLEAN NOT NULL DEFAULT 0,
  is_active BOOLEAN NOT NULL DEFAULT 1,
  character_set TEXT DEFAULT 'windows-1252',
  created_at DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f','now','localtime')),
  updated_at DATETIME
);
-- The key is what MarkKitchenPrinted's ON CONFLICT (order_id, printer_id) upserts on.
CREATE TABLE kitchen_prints (
  order_id TEXT NOT NULL REFERENCES orders(id) ON DELETE CASCADE,
  printer_id TEXT NOT NULL REFERENCES printers(id) ON DELETE CASCADE,
  last_round INTEGER NOT NULL DEFAULT 0,
  printed_at DATETIME,
  PRIMARY KEY (order_id, printer_id)
);
-- date_string is the business day, 'yyyyMMdd'.
CREATE TABLE merchant_order_sequences (
  merchant_id TEXT NOT NULL,
  date_string TEXT NOT NULL,
  current_sequence INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (merchant_id, date_string)
);
CREATE TABLE member_point_log (
  id TEXT NOT NULL PRIMARY KEY,
  member_id TEXT NOT NULL REFERENCES members(id) ON DELETE CASCADE,
  order_id TEXT REFERENCES orders(id) ON DELETE SET NULL,
  log_type TEXT NOT NULL,
  points INTEGER NOT NULL,
  balance INTEGER NOT NULL,
  note TEXT,
  operator_name TEXT,
  created_at DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f','now','localtime'))
);
CREATE INDEX ix_items_category ON items(category_id);
CREATE INDEX ix_modifier_options_group ON modifier_options(group_id);
CREATE INDEX ix_table_sessions_table ON table_sessions(table_id);
CREATE INDEX ix_orders_table_status ON orders(table_id, status);
CREATE INDEX ix_orders_created ON orders(created_at);
CREATE INDEX ix_orders_paid ON orders(paid, paid_at);
CREATE INDEX ix_orders_member ON orders(member_id);
CREATE INDEX ix_order_items_order ON order_items(order_id);
CREATE INDEX ix_payments_order ON payments(order_id);
CREATE INDEX ix_card_charges_order ON card_charges(order_id, status);
CREATE INDEX ix_member_point_log_member ON member_point_log(member_id, created_at);
