-- Reference data of the desktop edition's seed database (reference.db, beside the executable; see
-- Services/Desktop/DesktopDatabaseBootstrap). reference.db = the schema EnsureCreated makes from the model + these rows.
-- Rebuild: DesktopDatabaseBootstrap.Garantir on a new file with no seed found (EnsureCreated, WAL), GarantirTabelaDeAnexos,
-- then this file run in one transaction on a connection with SqliteCollation.Register (MZ_CI) and a WAL checkpoint.
INSERT INTO "Banco" ("BancoNome","BancoStatus","BancoPadrao","BancoRanking","BancoPluggyHabilitado","BancoLlmProvider","UpdatedAt","IsDeleted") VALUES
 ('Banco do Brasil',1,1,1,0,'LOCAL',0,0), ('Caixa Econômica Federal',1,1,2,0,'LOCAL',0,0), ('Itaú',1,1,3,0,'LOCAL',0,0),
 ('Bradesco',1,1,4,0,'LOCAL',0,0), ('Santander',1,1,5,0,'LOCAL',0,0), ('Nubank',1,1,6,0,'LOCAL',0,0),
 ('Banco Inter',1,1,7,0,'LOCAL',0,0), ('Outro banco',1,1,99,0,'LOCAL',0,0);
INSERT INTO "CategoriaBase" ("CategoriaBaseId","CategoriaBaseDes","CategoriaBaseStatus","CategoriaBaseTipo") VALUES
 (1,'Moradia',1,'S'), (2,'Alimentação',1,'S'), (3,'Transporte',1,'S'), (4,'Saúde',1,'S'), (5,'Educação',1,'S'),
 (6,'Lazer',1,'S'), (7,'Outras despesas',1,'S'), (8,'Salário',1,'E'), (9,'Outras receitas',1,'E');
INSERT INTO "SubcategoriaBase" ("CategoriaBaseId","SubcategoriaBaseId","SubcategoriaBaseDes","SubcategoriaBaseStatus") VALUES
 (1,1,'Aluguel',1), (1,2,'Contas da casa',1), (2,1,'Mercado',1), (2,2,'Restaurantes',1), (3,1,'Combustível',1),
 (3,2,'Transporte público',1), (4,1,'Farmácia',1), (4,2,'Consultas',1), (5,1,'Cursos',1), (6,1,'Viagens',1),
 (7,1,'Diversos',1), (8,1,'Salário',1), (9,1,'Diversos',1);
-- Reference rates (% a year; month and day rates as api/Admin/Investimentos/TaxasReferencia derives them, 252 business
-- days): CDI and Selic (Copom target) in force in 12/2025, IPCA over the 12 months to 11/2025 (IBGE). A month without
-- a row of its own takes the nearest earlier one (InvestmentYieldCalculator); the admin page adds newer months.
INSERT INTO "InvestimentoTaxaReferencia" ("TaxaIndexador","TaxaMesAno","TaxaAnual","TaxaMensal","TaxaDiaria","DataAtualizacao","UpdatedAt","IsDeleted") VALUES
 ('CDI',202512,'14.90','1.1642','0.055131','2025-12-10 00:00:00',0,0), ('SELIC',202512,'15.00','1.1715','0.055476','2025-12-10 00:00:00',0,0),
 ('IPCA',202511,'4.46','0.3643','0.017317','2025-12-10 00:00:00',0,0);
-- Investment product rules (codes as the account forms offer them). IRTipo: REGRESSIVO = the regressive income tax
-- on fixed income (Lei 11.033/2004: 22.5% up to 180 days, 20% to 360, 17.5% to 720, 15% after), ISENTO = exempt for
-- individuals (LCI, LCA, CRI, CRA). IRPF: Bens e Direitos group 04 (code 02 taxed, 03 exempt securities); income
-- code 06 (exclusive taxation, financial investments) or 12 (exempt: LCI, LCA, CRI, CRA). FGC up to R$ 250,000.
INSERT INTO "InvestimentoProdutoRegra" ("ProdutoCodigo","ProdutoNome","ProdutoGrupo","IndexadoresPermitidos","IndexadorPadrao","IRTipo","IRTabelaRegressiva","IOFAplicavel","IOFDiasIsencao","ComeCotasAplicavel","GarantiaFGC","GarantiaLimite","LiquidezPadrao","IRPFGrupo","IRPFCodigo","IRPFRendTipo","IRPFRendCodigo","Emoji","CorHex","Ordem","Ativo","DataAtualizacao","UpdatedAt","IsDeleted") VALUES
 ('CDB','CDB','Renda fixa bancária','["CDI","IPCA","PRE"]','CDI','REGRESSIVO','180:22.5|360:20|720:17.5|*:15',1,30,0,1,'250000','Diária','04','02','EXCLUSIVA','06','📊','#2563eb',1,1,'2025-12-10 00:00:00',0,0),
 ('LCI','LCI - Letra de Crédito Imobiliário','Renda fixa bancária','["CDI","IPCA","PRE"]','CDI','ISENTO',NULL,0,NULL,0,1,'250000','No vencimento','04','03','ISENTO','12','🏠','#7c3aed',2,1,'2025-12-10 00:00:00',0,0),
 ('LCA','LCA - Letra de Crédito do Agronegócio','Renda fixa bancária','["CDI","IPCA","PRE"]','CDI','ISENTO',NULL,0,NULL,0,1,'250000','No vencimento','04','03','ISENTO','12','🌿','#16a34a',3,1,'2025-12-10 00:00:00',0,0),
 ('LC','LC - Letra de Câmbio','Renda fixa bancária','["CDI","IPCA","PRE"]','CDI','REGRESSIVO','180:22.5|360:20|720:17.5|*:15',1,30,0,1,'250000','No vencimento','04','02','EXCLUSIVA','06','🏦','#0891b2',4,1,'2025-12-10 00:00:00',0,0),
 ('Tesouro Direto','Tesouro Direto','Títulos públicos','["SELIC","IPCA","PRE"]','SELIC','REGRESSIVO','180:22.5|360:20|720:17.5|*:15',1,30,0,0,NULL,'D+1','04','02','EXCLUSIVA','06','🇧🇷','#ca8a04',5,1,'2025-12-10 00:00:00',0,0),
 ('Debêntures','Debêntures','Crédito privado','["CDI","IPCA","PRE"]','IPCA','REGRESSIVO','180:22.5|360:20|720:17.5|*:15',1,30,0,0,NULL,'No vencimento','04','02','EXCLUSIVA','06','🏭','#64748b',6,1,'2025-12-10 00:00:00',0,0),
 ('CRI','CRI - Certificado de Recebíveis Imobiliários','Crédito privado','["CDI","IPCA","PRE"]','IPCA','ISENTO',NULL,0,NULL,0,0,NULL,'No vencimento','04','03','ISENTO','12','🏢','#9333ea',7,1,'2025-12-10 00:00:00',0,0),
 ('CRA','CRA - Certificado de Recebíveis do Agronegócio','Crédito privado','["CDI","IPCA","PRE"]','IPCA','ISENTO',NULL,0,NULL,0,0,NULL,'No vencimento','04','03','ISENTO','12','🚜','#65a30d',8,1,'2025-12-10 00:00:00',0,0);
-- IOF on redemptions before 30 days (Decreto 6.306/2007, annex): % of the yield by day held.
INSERT INTO "InvestimentoIOFTabela" ("Dia","Aliquota","UpdatedAt","IsDeleted") VALUES
 (1,'96',0,0), (2,'93',0,0), (3,'90',0,0), (4,'86',0,0), (5,'83',0,0), (6,'80',0,0), (7,'76',0,0), (8,'73',0,0), (9,'70',0,0),
 (10,'66',0,0), (11,'63',0,0), (12,'60',0,0), (13,'56',0,0), (14,'53',0,0), (15,'50',0,0), (16,'46',0,0), (17,'43',0,0),
 (18,'40',0,0), (19,'36',0,0), (20,'33',0,0), (21,'30',0,0), (22,'26',0,0), (23,'23',0,0), (24,'20',0,0), (25,'16',0,0),
 (26,'13',0,0), (27,'10',0,0), (28,'6',0,0), (29,'3',0,0);
-- IRPF monthly progressive table (Lei 15.191/2025, from 05/2025, kept for 2026; rate in %, deduction in R$; the top
-- bracket's upper limit 999999999 = open) and the 2026 monthly reduction (Lei 15.270/2025): up to R$ 5,000.00 up to
-- R$ 312.89; R$ 5,000.01 to 7,350.00: 978.62 - 0.133145 x income. Carnê-Leão uses the latest year for later years.
INSERT INTO "IRPFTabelaProgressiva" ("AnoVigencia","FaixaOrdem","LimiteInferior","LimiteSuperior","Aliquota","ParcelaDeduzir","UpdatedAt","IsDeleted") VALUES
 (2026,1,'0','2428.80','0','0',0,0), (2026,2,'2428.81','2826.65','7.5','182.16',0,0), (2026,3,'2826.66','3751.05','15','394.16',0,0),
 (2026,4,'3751.06','4664.68','22.5','675.49',0,0), (2026,5,'4664.69','999999999','27.5','908.73',0,0);
INSERT INTO "IRPFRedutorMensal" ("AnoVigencia","FaixaOrdem","RedutorTipo","LimiteInferior","LimiteSuperior","RedutorFixo","RedutorCoefA","RedutorCoefB","Descricao","UpdatedAt","IsDeleted") VALUES
 (2026,1,'FIXO','0','5000.00','312.89',NULL,NULL,'Lei 15.270/2025: até R$ 5.000,00',0,0),
 (2026,2,'FORMULA','5000.01','7350.00',NULL,'978.62','0.133145','Lei 15.270/2025: 978,62 - 0,133145 x rendimento',0,0);
