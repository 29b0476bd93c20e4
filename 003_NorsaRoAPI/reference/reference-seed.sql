-- Reference data of the desktop edition's seed database (reference.db, beside the executable; see
-- Services/Desktop/DesktopDatabaseBootstrap). reference.db = the schema EnsureCreated makes from the model + these rows.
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
