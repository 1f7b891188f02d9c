-- Tables of one user schema (User_<id> or Project_<id>): strategies, leg groups, legs, indicators,
-- triggers, portfolios, runs and their trades, and the spec keys of apply/export_strategy_spec.
CREATE TABLE IF NOT EXISTS strategy (
  id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(255) NOT NULL,
  option_symbol VARCHAR(32) NOT NULL,
  config_json LONGTEXT NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS leg_group (
  id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  strategy_id BIGINT NOT NULL,
  name VARCHAR(255) NOT NULL,
  quantity INT NOT NULL DEFAULT 1,
  contracts_factor INT NOT NULL DEFAULT 1,
  min_dte_days INT NULL,
  max_dte_days INT NULL,
  stop_loss_pct DECIMAL(18,6) NULL,
  take_profit_pct DECIMAL(18,6) NULL,
  stop_loss_use_high TINYINT(1) NOT NULL DEFAULT 0,
  early_exit_ms INT NULL,
  slippage DECIMAL(18,6) NULL,
  dsl_exit_json LONGTEXT NULL,
  FOREIGN KEY (strategy_id) REFERENCES strategy(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS leg (
  id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  leg_group_id BIGINT NOT NULL,
  execution_type VARCHAR(8) NOT NULL,
  option_type CHAR(1) NOT NULL,
  criterion_name VARCHAR(64) NOT NULL,
  criterion_value1 DECIMAL(18,6) NOT NULL DEFAULT 0,
  criterion_value2 DECIMAL(18,6) NOT NULL DEFAULT 0,
  highest_in_range TINYINT(1) NOT NULL DEFAULT 1,
  depend_leg_id BIGINT NULL,
  stop_loss_pct DECIMAL(18,6) NULL,
  take_profit_pct DECIMAL(18,6) NULL,
  stop_loss_use_high TINYINT(1) NOT NULL DEFAULT 0,
  slippage DECIMAL(18,6) NULL,
  dsl_exit_json LONGTEXT NULL,
  FOREIGN KEY (leg_group_id) REFERENCES leg_group(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS indicator (
  id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  strategy_id BIGINT NOT NULL,
  name VARCHAR(255) NOT NULL,
  type VARCHAR(64) NOT NULL,
  indicator_type VARCHAR(64) NOT NULL,
  accuracy_ms INT NULL,
  config_json LONGTEXT NULL,
  FOREIGN KEY (strategy_id) REFERENCES strategy(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS indicator_trigger (
  id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  indicator_id BIGINT NOT NULL,
  trigger_name VARCHAR(255) NOT NULL,
  trigger_type VARCHAR(64) NOT NULL,
  trigger_json LONGTEXT NULL,
  FOREIGN KEY (indicator_id) REFERENCES indicator(id) ON DELETE CASCADE
);

-- Keys of apply_strategy_spec / export_strategy_spec: entity_type is strategy, leg_groups, legs,
-- indicators or triggers.
CREATE TABLE IF NOT EXISTS spec_key_map (
  entity_type VARCHAR(32) NOT NULL,
  entity_id BIGINT NOT NULL,
  strategy_id BIGINT NOT NULL,
  spec_key VARCHAR(255) NOT NULL,
  PRIMARY KEY (entity_type, entity_id),
  KEY ix_spec_key_map_strategy (strategy_id)
);

-- Runs and trades are written by the backtest worker; the server reads them.
CREATE TABLE IF NOT EXISTS strategy_run (
  id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  strategy_id BIGINT NOT NULL,
  status VARCHAR(32) NOT NULL DEFAULT 'preparing',
  started_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  finished_at DATETIME NULL,
  progress_percent DECIMAL(5,2) NOT NULL DEFAULT 0,
  exit_mode VARCHAR(64) NULL,
  params_json LONGTEXT NULL,
  summary_json LONGTEXT NULL
);

-- exit_reason: 'stop_loss' (hit after the opening), 'stop_loss_opening' (at the opening), or any other.
CREATE TABLE IF NOT EXISTS strategy_run_trade (
  id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  run_id BIGINT NOT NULL,
  open_ts DATETIME NOT NULL,
  close_ts DATETIME NULL,
  pnl DECIMAL(18,4) NOT NULL,
  fees DECIMAL(18,4) NOT NULL DEFAULT 0,
  slippage DECIMAL(18,4) NOT NULL DEFAULT 0,
  stop_loss_amount DECIMAL(18,4) NULL COMMENT 'a positive amount: a loss with exit_reason stop_loss is capped at it; NULL or <= 0 caps nothing',
  exit_reason VARCHAR(32) NULL,
  FOREIGN KEY (run_id) REFERENCES strategy_run(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS portfolio (
  id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(255) NOT NULL,
  description TEXT NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  updated_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS portfolio_run (
  portfolio_id BIGINT NOT NULL,
  run_id BIGINT NOT NULL,
  added_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (portfolio_id, run_id),
  FOREIGN KEY (portfolio_id) REFERENCES portfolio(id) ON DELETE CASCADE,
  FOREIGN KEY (run_id) REFERENCES strategy_run(id) ON DELETE CASCADE
);
