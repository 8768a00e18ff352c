namespace Welmelio.Common.Communication{class BackupConfig{public BackupConfig(){}}}
