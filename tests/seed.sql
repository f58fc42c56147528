-- Test data for the stand-in database; @today is the test process's DateTime.Today.
TRUNCATE oik_doc, oik_doc_tags, oik_doc_scheme, oik_doc_svg, oik_doc_pdf, oik_doc_report, oik_sch_bindings,
    oik_placards_types, oik_placards_active, oik_plan_charts, oik_tmtag_list, tm_users, tm_channels, tm_rtus,
    tm_status_classes, tm_analog_classes, tm_statuses, tm_analogs, tm_events, tm_analog_retro, tm_impulse_archive,
    tm_alerts, tm_telecontrol_conditions RESTART IDENTITY;

-- permissions: admin all, viewer Tm and ReadGroupDocuments
INSERT INTO tm_users VALUES (1, 'web', 'web', NULL, 0), (2, 'admin', 'secret', 1, 2039), (3, 'viewer', 'view', 2, 1025);

INSERT INTO oik_doc VALUES
    ('00000000-0000-0000-0000-00000000000a', 1, 'Схема ПС', NULL, NULL),
    ('00000000-0000-0000-0000-00000000000b', 3, 'Отчет B', 2, 1),
    ('00000000-0000-0000-0000-00000000000c', 2, 'Документ C', 3, NULL),
    ('00000000-0000-0000-0000-00000000000d', 6, 'Документ D', NULL, 2),
    ('00000000-0000-0000-0000-00000000000e', 1, 'Схема E', 2, NULL);
INSERT INTO oik_doc_tags VALUES ('00000000-0000-0000-0000-00000000000a', 'пс'), ('00000000-0000-0000-0000-00000000000a', '110'),
    ('00000000-0000-0000-0000-00000000000d', 'план');
INSERT INTO oik_doc_scheme VALUES ('00000000-0000-0000-0000-00000000000a', 10, '{"n":"A"}'),
    ('00000000-0000-0000-0000-00000000000e', 20, '{"n":"E"}');
INSERT INTO oik_doc_svg VALUES ('00000000-0000-0000-0000-00000000000c', convert_to('<svg>C</svg>', 'UTF8'));
INSERT INTO oik_doc_pdf VALUES ('00000000-0000-0000-0000-00000000000d', convert_to('%PDF-D', 'UTF8'));
INSERT INTO oik_doc_report VALUES ('00000000-0000-0000-0000-00000000000b', '<Report Name="B"/>');
-- tma 16842753 is 1:1:1
INSERT INTO oik_sch_bindings VALUES (1, 10, 1, 100, 16842753, 1, 'Q1', NULL), (2, 10, 2, 101, 16842753, 2, 'U', '0.0'),
    (1, 20, 1, 200, 16842753, 1, 'Q1', NULL), (1, 30, 1, 300, 16842754, 1, 'Q2', NULL), (2, 30, 2, 301, 16842754, 2, 'U', '0.0');
INSERT INTO oik_placards_types VALUES (1, 'Заземлено', 1, convert_to('<svg>G</svg>', 'UTF8'), 1), (2, 'Работа', 0, NULL, 0);
INSERT INTO oik_placards_active VALUES
    ('00000000-0000-0000-0000-0000000000f1', 1, '2026-01-10 10:00', 'admin', 1, 'c1', 10, 100, 1, 0),
    ('00000000-0000-0000-0000-0000000000f2', 2, '2026-01-10 11:00', 'admin', NULL, NULL, 10, 101, 2, 3),
    ('00000000-0000-0000-0000-0000000000f3', 1, '2026-01-09 10:00', 'admin', NULL, NULL, 30, 300, 1, 0);
INSERT INTO oik_plan_charts VALUES ('00000000-0000-0000-0000-0000000000c1', 'Генерация', 16842753, 16842754, 3600, 5, 3);
INSERT INTO oik_tmtag_list VALUES
    ('00000000-0000-0000-0000-000000000101', 'Мой список', '{"Statuses":[16842753],"Analogs":[16842753]}', 2, false),
    ('00000000-0000-0000-0000-000000000102', 'Чужой', NULL, 3, false),
    ('00000000-0000-0000-0000-000000000103', 'Общий', NULL, 3, true);

INSERT INTO tm_channels VALUES (1, 'Канал 1'), (2, 'Канал 2');
INSERT INTO tm_rtus VALUES (1, 1, 'КП 1'), (1, 2, 'КП 2');
INSERT INTO tm_status_classes (id, name, caption_off, caption_on, caption_break, caption_malfunction, flag1_name,
    caption_flag1_off, caption_flag1_on) VALUES (1, 'Выключатели', 'Откл', 'Вкл', 'Обрыв', 'Неисправность', 'Ремонт', 'нет', 'да');
INSERT INTO tm_status_classes (id, name) VALUES (2, 'Разъединители');
INSERT INTO tm_analog_classes VALUES (1, 'Напряжение'), (2, 'Мощность');
INSERT INTO tm_statuses (ch, rtu, point, name, status, flags, s2_flags, change_time, importance, class_id, telecontrol) VALUES
    (1, 1, 1, 'Q1', 1, 0, 0, LOCALTIMESTAMP, 2, 1, true),
    (1, 1, 2, 'Q2', 0, 0, 0, '2026-01-10 10:00', 0, 2, false),
    (1, 1, 3, 'Q3', 0, 1, 0, '2026-01-10 10:00', 0, 1, true),
    (1, 1, 4, 'Q4', 0, 0, 0, '2026-01-10 10:00', 0, 1, true),
    (1, 1, 5, 'Q5', 0, 0, 0, '2026-01-10 10:00', 0, 1, false),
    (1, 1, 6, 'Q6', 0, 0, 0, '2026-01-10 10:00', 0, 1, false),
    (1, 1, 7, 'Q7', 0, 0, 0, '2026-01-10 10:00', 0, 1, false),
    (1, 1, 8, 'Q8', 0, 0, 1, '2026-01-10 10:00', 0, 1, false),
    (1, 1, 9, 'Q9', 1, 0, 0, '2026-01-10 10:00', 0, 1, true);
INSERT INTO tm_telecontrol_conditions (ch, rtu, point, command, text, cond_ch, cond_rtu, cond_point, cond_status) VALUES
    (1, 1, 4, 1, 'Q2 включен', 1, 1, 2, 1),
    (1, 1, 4, 1, 'Q2 отключен', 1, 1, 2, 0),
    (1, 1, 9, 0, 'Q2 отключен', 1, 1, 2, 0);
INSERT INTO tm_analogs (ch, rtu, point, name, value, flags, change_time, class_id, unit, precision, teleregulation, reg_step) VALUES
    (1, 1, 1, 'U', 110.5, 0, LOCALTIMESTAMP, 1, 'кВ', 1, 0, 1),
    (1, 1, 2, 'P', 10, 0, '2026-01-10 10:00', 2, 'МВт', 2, 1, 0.5),
    (1, 1, 3, 'Q', 5, 0, '2026-01-10 10:00', 2, 'МВАр', 2, 3, 1),
    (1, 1, 4, 'I', 3, 1, '2026-01-10 10:00', 1, 'А', 0, 2, 1);
INSERT INTO tm_events (time, type, importance, text, state, username, tm_type, ch, rtu, point, class_id) VALUES
    ('2026-01-10 10:00', 1, 1, 'Q1 включен', 'Вкл', 'admin', 1, 1, 1, 1, 1),
    ('2026-01-10 10:05', 2, 3, 'U высокое', '121', NULL, 2, 1, 1, 1, NULL),
    ('2026-01-10 10:10', 1, 0, 'Q2 отключен', 'Откл', NULL, 1, 1, 1, 2, 2),
    ('2026-01-11 09:00', 4, 2, 'ТУ', 'Вкл', 'admin', 1, 1, 1, 1, 1);
INSERT INTO tm_analog_retro VALUES (1, 1, 1, 0, '2026-01-10 00:00', 10, false), (1, 1, 1, 0, '2026-01-10 00:30', 20, false),
    (1, 1, 1, 0, '2026-01-10 01:00', 30, false), (1, 1, 1, 0, '2026-01-10 01:30', 50, false),
    (1, 1, 1, 1, '2026-01-10 00:00', 99, false),
    (1, 1, 1, 0, @today + interval '1 hour', 11, false), (1, 1, 1, 0, @today + interval '25 hours', 22, false);
INSERT INTO tm_impulse_archive VALUES (1, 1, 2, '2026-01-10 00:00', 1, false), (1, 1, 2, '2026-01-10 00:20', 2, false),
    (1, 1, 2, '2026-01-10 00:40', 6, false), (1, 1, 2, '2026-01-10 01:10', 4, true),
    (1, 1, 2, @today, 2, false), (1, 1, 2, @today, 4, false);
INSERT INTO tm_alerts (importance, time, text, tm_type, ch, rtu, point) VALUES
    (2, '2026-01-10 10:00', 'Перегрузка', 2, 1, 1, 1), (3, '2026-01-10 11:00', 'Отключение', 1, 1, 1, 2);
