-- The central database SYSAFEN: the queue of backtest jobs that the worker takes.
CREATE DATABASE IF NOT EXISTS SYSAFEN;

CREATE TABLE IF NOT EXISTS SYSAFEN.job_queue (
  id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_id BIGINT NULL,
  strategy_id BIGINT NOT NULL,
  db_schema VARCHAR(128) NOT NULL,
  priority INT NOT NULL DEFAULT 0,
  status VARCHAR(16) NOT NULL DEFAULT 'queued',
  run_id BIGINT NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_job_queue_status (status, priority, id)
);
