CREATE TABLE `{0}`.`GlobalOption` (
    `OptionName` VARCHAR(100) NOT NULL PRIMARY KEY,
    `OptionValue` TEXT NULL
);
INSERT INTO `{0}`.`GlobalOption` (`OptionName`, `OptionValue`) VALUES ('Version', '1');
